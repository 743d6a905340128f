/*
 * Pairs an identifier and name with a flow sheet and an annotation sheet, both WPF elements.
 */
using System.Text.Json;
using System.Windows;
using OBLELIX.Models;
using Action = System.Action;

namespace OBLELIX;

internal sealed record ReportFlowSheetSource(string Id, string Name, FrameworkElement FlowSheet, FrameworkElement AnnotationSheet);
