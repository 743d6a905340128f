/*
 * Shows an about dialog whose text comes from a nested view model set as the DataContext, so the
 * XAML binds to its read-only properties. Hyperlinks in the dialog are opened by the operating
 * system shell instead of inside the window. The view model can also flatten its identity lines
 * into plain text for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class aboutWindow : Window
    {
        public aboutWindow(List<DrawingItem> AllItems)
        {
            InitializeComponent();
            // A new view model is made for each window. All its values are fixed when it is
            // constructed, so the bindings never need change notification.
            DataContext = new AboutVm();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the OS choose the default handler for the URI, such as a
            // browser for web links or a mail client for mailto links. Without it, the URI would
            // be treated as a file to execute.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the window from also trying to navigate to the URI
            // itself.
            e.Handled = true;
        }


        // 텍스트 바인딩용 VM
        public class AboutVm
        {
            public AboutVm()
            {
                VersionLine = "Build Version 2.1.0";
                BuildLine = "Build Date 29-September-2026";
            }

            public string AppTitle { get; } = "TELBEREL Engineering Suite";
            public string VersionLine { get; }
            public string BuildLine { get; }
            public string Description { get; } =
                "TELBEREL Engineering Suite is a high-performance platform built for Process Engineering—designed to deliver fast, accurate, and reproducible " +
                "results across the full range of process design activities, from FEED to detailed engineering." + Environment.NewLine + Environment.NewLine +
                "Traditionally, many engineering companies relied on their own in-house tools—often Excel-based—developed with proprietary methods and assumptions. " +
                "While useful, this approach created real industry friction: calculation methods could vary slightly from one company to another, results were not always consistent, and the underlying logic was usually inaccessible outside the organization. " +
                "In many cases, stakeholders could only receive a locked PDF output, with no visibility into the calculation workflow, limited traceability, and no practical way to review, modify, or validate the engineering basis." + Environment.NewLine + Environment.NewLine +
                "TELBEREL Engineering Suite was created to solve that problem." + Environment.NewLine + Environment.NewLine +
                "It provides a common engineering framework that enables different teams—owners, licensors, EPCs, and on-site engineers—to work from the same calculation environment and reach consistent conclusions. " +
                "Instead of distributing opaque results, TELBEREL Engineering Suite allows users to open the project file directly, review the full calculation process step-by-step, and understand exactly how each result was derived. " +
                "This improves transparency, reduces rework, and helps teams align quickly—without being constrained by a single company’s closed toolset." + Environment.NewLine + Environment.NewLine +
                "By consolidating scattered, organization-specific workflows into a unified engineering suite, TELBEREL Engineering Suite aims to become a practical standard for modern process design: shared methods, consistent outputs, and complete visibility—from inputs to final reports.";

            public string SupportEmail { get; } = "support@engsuite.example";
            public string WebsiteUrl { get; } = "https://engsuite.example";
            /// <summary>
            /// The year is read from the clock when the view model is constructed, so it shows the
            /// current year rather than a value fixed at build time.
            /// </summary>
            public string Copyright { get; } = $"Copyright © {DateTime.Now:yyyy} TELBEREL. All rights reserved.";

            /// <summary>
            /// Recomputed from SupportEmail on every read, so it gives a mailto URI that a
            /// Hyperlink can pass to RequestNavigate.
            /// </summary>
            public string MailTo => $"mailto:{SupportEmail}";

            public string ToClipboardText()
            {
                var sb = new StringBuilder();
                sb.AppendLine(AppTitle);
                sb.AppendLine(VersionLine);
                sb.AppendLine(BuildLine);
                sb.AppendLine(WebsiteUrl);
                sb.AppendLine(SupportEmail);
                return sb.ToString();
            }
        }
    }
}
