/*
 * Shows the application's help manual in a WPF window: a fixed tree of Markdown pages is turned
 * into HTML with Markdig and displayed in a WebView2 control. The constructor builds and binds the
 * tree at once, and the Loaded handler prepares WebView2 later. Until that is done, page requests
 * are held in a pending field and rendering methods return early. The static OpenManualPage reuses
 * one shared window. Links inside a page are caught so that .md targets are rendered in place and
 * web addresses open in the default browser. Selecting a page from a file name goes through the
 * tree selection, so the tree and the view stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics; 

using Markdig;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OBLELIX
{
  public partial class manualWindow : Window
  {
    /// <summary>
    /// Node last rendered by LoadPage. LoadPageByFile sets it to null when it renders a file that
    /// has no tree entry.
    /// </summary>
    private ManualNode _currentNode;
    private string _currentRelativeFileName;
    
    /// <summary>
    /// The single window that OpenManualPage reuses. The Closed handler resets it to null so the
    /// next call creates a fresh window.
    /// </summary>
    private static manualWindow _active;
    /// <summary>
    /// Page requested before WebView2 was ready. Only the latest request is kept, and Loaded uses
    /// it once and clears it.
    /// </summary>
    private string _pendingRelativeFileName;
    /// <summary>
    /// Set only at the end of a successful Loaded. LoadPage and LoadPageByFile do nothing while it
    /// is false.
    /// </summary>
    private bool _webReady;

    /// <summary>
    /// Top-level tree entries in display order, bound to TocTree whenever the search box is empty.
    /// </summary>
    private readonly List<ManualNode> _rootNodes = new List<ManualNode>();
    /// <summary>
    /// Every node in depth-first order, parents before their children. Search and the file-name
    /// lookup in LoadPageByFile both use it.
    /// </summary>
    private readonly List<ManualNode> _allNodesFlat = new List<ManualNode>(); // search

    /// <summary>
    /// Built once and shared by both render paths, so every page gets the same Markdown extensions.
    /// </summary>
    private readonly MarkdownPipeline _md = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    // Manual content folder next to the executable
    private string _manualDir = ""; // set at load/open time

    /// <summary>
    /// BuildToc fills both node lists before ItemsSource is assigned. List&lt;T&gt; sends no change
    /// notifications, so nodes added after binding would not appear.
    /// </summary>
    public manualWindow()
    {
      InitializeComponent();
      Loaded += ManualWindow_Loaded;
      Closed += (_, __) =>
      {
        // The check compares against this instance, so a stale Closed event cannot clear a
        // different live window.
        if (ReferenceEquals(_active, this)) _active = null;
      };
      BuildToc();
      TocTree.ItemsSource = _rootNodes;
      
    }

    /// <summary>
    /// The order matters: check the folder, create WebView2, hook navigation, map the host, mark
    /// ready, render, then index. A missing folder returns before _webReady is set, so the window
    /// stays open and never renders a page. Any exception is shown instead of escaping the async
    /// void handler.
    /// </summary>
    private async void ManualWindow_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        _manualDir = GetManualDirectory();

        if (!Directory.Exists(_manualDir))
        {
          MessageBox.Show(
            this,
            $"Manual folder not found:\n{_manualDir}\n\nCheck Build Action=Content and Copy to Output Directory.",
            "Manual", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }

        // WebView2 init with safe userDataFolder
        await InitializeWebView2Async();

        // (A1) Allow Markdown links (.md) to cancel navigation
        Viewer.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
        // Removing the handler before adding it keeps a repeated Loaded from subscribing it twice.
        Viewer.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;

        // map virtual host -> local folder
        Viewer.CoreWebView2.SetVirtualHostNameToFolderMapping(
          hostName: "manual",
          folderPath: _manualDir,
          accessKind: CoreWebView2HostResourceAccessKind.Allow);

        Viewer.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

        _webReady = true;

        // (A2) If someone called OpenManualPage before WebView2 was ready, load the pending page
        if (!string.IsNullOrWhiteSpace(_pendingRelativeFileName))
        {
          // A page queued by OpenManualPage or OpenManualPageInternal wins over the default first
          // page.
          LoadPageByFile(_pendingRelativeFileName);
          _pendingRelativeFileName = null;
        }
        else
        {
          // With no request queued, the first root node (Overview) is shown.
          var first = _rootNodes.FirstOrDefault();
          if (first != null) LoadPage(first);
        }

        // Reads every page file on the UI thread after the first page is shown. Until this
        // finishes, search matches titles only.
        BuildSearchIndex();
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, "Manual window failed to open.\n\n" + ex.ToString(),
          "Manual Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    
    
    /// <summary>
    /// For a new window the request is only queued, because WebView2 starts during Loaded. A blank
    /// name falls through to the first root page. An existing window is restored and activated,
    /// then given the page.
    /// </summary>
    public static void OpenManualPage(string relativeFileName, Window owner = null)
    {
      if (_active == null)
      {
        _active = new manualWindow();
        if (owner != null) _active.Owner = owner;

        // (A2) queue it, so it doesn't get lost before webview is ready
        _active._pendingRelativeFileName = relativeFileName;

        _active.Show();
        return;
      }

      // A window hidden but not closed is still _active, so it is shown again rather than
      // recreated.
      if (!_active.IsVisible) _active.Show();
      if (_active.WindowState == WindowState.Minimized)
        _active.WindowState = WindowState.Normal;

      _active.Activate();
      _active.OpenManualPageInternal(relativeFileName);
    }
    
    /// <summary>
    /// Blank names are ignored. If WebView2 is not ready, a later request overwrites an earlier
    /// queued one.
    /// </summary>
    private void OpenManualPageInternal(string relativeFileName)
    {
      if (string.IsNullOrWhiteSpace(relativeFileName)) return;

      // If WebView2 isn't ready yet, queue it.
      if (!_webReady)
      {
        _pendingRelativeFileName = relativeFileName;
        return;
      }

      LoadPageByFile(relativeFileName);
    }
    
    
    // ------------------------------
    // TOC
    // ------------------------------
    private void BuildToc()
    {
      // 1) Leaf nodes 
      var Overview = new ManualNode("Overview", Path.Combine("md", "000_Overview.md"));
      // Paths are built with Path.Combine, so on Windows they read like "md\010_FileTab.md". This
      // matches the backslash form LoadPageByFile compares against.
      var FileTab  = new ManualNode("File Tab", Path.Combine("md", "010_FileTab.md"));
      //--------------------------------------------------------------------------------
      //Flowsheet Tab
      var FlowsheetTab = new ManualNode("Flowsheet Tab", Path.Combine("md", "020_FlowsheetTab.md"));
      //--------------------------------------------------------------------------------
      //View Tab
      var ViewTab  = new ManualNode("View Tab", Path.Combine("md", "030_ViewTab.md"));
      //--------------------------------------------------------------------------------
      //Format Tab
      var FormatTab  = new ManualNode("Format Tab", Path.Combine("md", "040_FormatTab.md"));
      //--------------------------------------------------------------------------------
      //Annotation Tab
      var AnnotationTab  = new ManualNode("Annotation Tab", Path.Combine("md", "050_AnnotationTab.md"));
      //--------------------------------------------------------------------------------
      //Home Tab
      var HomeTab  = new ManualNode("Home Tab", Path.Combine("md", "060_HomeTab.md"));
      //--------------------------------------------------------------------------------
      //AI Connection
      var AiTab  = new ManualNode("AI Connection", Path.Combine("md", "080_AI_Connection.md"));
      //--------------------------------------------------------------------------------
      //Pipe
      var PipeTab  = new ManualNode("Pipe", Path.Combine("md", "110_Pipe.md"));
      //--------------------------------------------------------------------------------
      //Piping Tab
      var PipingTab  = new ManualNode("Piping Tab", Path.Combine("md", "112_Pipe_Piping.md"));
      //--------------------------------------------------------------------------------
      //Equipment
      var EquipmentTab  = new ManualNode("Equipment", Path.Combine("md", "120_Equipment.md"));
      //--------------------------------------------------------------------------------
      //방향키, 마우스
      var KeyMouseTab  = new ManualNode("Keybord and Mouse Controls", Path.Combine("md", "070_Keyboard_and_Mouse_Controls.md"));
      //--------------------------------------------------------------------------------
      //Battery Limit
      var BatteryLimitTab  = new ManualNode("Battery Limit", Path.Combine("md", "210_Battery_Limit.md"));
      //--------------------------------------------------------------------------------
      //Pump
      var PumpTab  = new ManualNode("Pump", Path.Combine("md", "220_Pump.md"));
      //--------------------------------------------------------------------------------
      //Compressor
      var CompressorTab  = new ManualNode("Compressor", Path.Combine("md", "230_Compressor.md"));
      //--------------------------------------------------------------------------------
      //Branch
      var BranchTab  = new ManualNode("Branch", Path.Combine("md", "240_Branch.md"));
      //--------------------------------------------------------------------------------
      //Vertical Drum
      var VDrumTab  = new ManualNode("Vertical Drum", Path.Combine("md", "250_Vertical_Drum.md"));
      //--------------------------------------------------------------------------------
      //Horizontal Drum
      var HDrumTab  = new ManualNode("Horizontal Drum", Path.Combine("md", "260_Horizontal_Drum.md"));
      //--------------------------------------------------------------------------------
      //Column
      var ColumnTab  = new ManualNode("Column", Path.Combine("md", "270_Column.md"));
      //--------------------------------------------------------------------------------
      //Heater
      var HeaterTab  = new ManualNode("Heater", Path.Combine("md", "280_Heater.md"));
      //--------------------------------------------------------------------------------
      //Heat Exchanger
      var HeatExchangerTab  = new ManualNode("Heat Exchanger", Path.Combine("md", "290_Heat_Exchanger.md"));
      //--------------------------------------------------------------------------------
      //Tank
      var TankTab  = new ManualNode("Tank", Path.Combine("md", "300_Tank.md"));
      //--------------------------------------------------------------------------------
      //Instrument
      var InstTab = new ManualNode("Instrument", Path.Combine("md", "310_Instrument.md"));
      //--------------------------------------------------------------------------------
      //Pipe Bulk
      var PipeBTab = new ManualNode("Pipe Bulk", Path.Combine("md", "320_Pipe_Bulk.md"));
      //--------------------------------------------------------------------------------

      // 2) Children (Home tab 아래)
      HomeTab.Children.Add(new ManualNode("General Sets", Path.Combine("md", "061_General_Sets.md")));
      // Children appear under their parent in the order they are added.
      HomeTab.Children.Add(new ManualNode("Unit Sets", Path.Combine("md", "062_Unit_Sets.md")));
      HomeTab.Children.Add(new ManualNode("Pipe Sets", Path.Combine("md", "063_Pipe_Sets.md")));

      // Pipe 아래
      PipeTab.Children.Add(new ManualNode("Design Tab (Newtonian)",  Path.Combine("md", "111_Pipe_Design.md")));
      // PipeTab's own children come first, so Piping Tab (added below) follows the two design
      // pages.
      PipeTab.Children.Add(new ManualNode("Design Tab (Non-Newtonian)",  Path.Combine("md", "114_Pipe_Design(Non).md")));
      //--------------------------------------------------------------------------------
      
      // Piping tab 아래
      PipingTab.Children.Add(new ManualNode("Pipe Fittings", Path.Combine("md", "113_Pipe_Fittings.md")));
      // Piping Tab is nested under Pipe rather than added as a root entry.
      PipeTab.Children.Add(PipingTab);

      // Pump 아래
      PumpTab.Children.Add(new ManualNode("Curve Tab (Pump)", Path.Combine("md", "221_CurveTab.md")));

      // Compressor 아래
      CompressorTab.Children.Add(new ManualNode("Curve Tab (Compressor)", Path.Combine("md", "231_Comp_CurveTab.md")));


      // Instrument 아래
      InstTab.Children.Add(new ManualNode("Control Valve", Path.Combine("md", "311_Control_Valve.md")));
      InstTab.Children.Add(new ManualNode("Flowmeter", Path.Combine("md", "312_Flowmeter.md")));
      
      // Pipe Bulk 아래
      PipeBTab.Children.Add(new ManualNode("Manual Valve", Path.Combine("md", "321_Manual_Valve.md")));
      PipeBTab.Children.Add(new ManualNode("Strainer", Path.Combine("md", "322_Strainer.md")));
      PipeBTab.Children.Add(new ManualNode("Reducer", Path.Combine("md", "323_Reducer.md")));

      
      
      // ----------------------------------------------------
      // Equipment (루트 노드) 아래에 탭 배치
      EquipmentTab.Children.Add(BatteryLimitTab);
      // Equipment gets twelve child sections in this order. Every node built in BuildToc has a
      // file name, so LoadPage's "select a page" placeholder is not reached through them.
      EquipmentTab.Children.Add(PumpTab);
      EquipmentTab.Children.Add(CompressorTab);
      EquipmentTab.Children.Add(BranchTab);
      EquipmentTab.Children.Add(VDrumTab);
      EquipmentTab.Children.Add(HDrumTab);
      EquipmentTab.Children.Add(ColumnTab);
      EquipmentTab.Children.Add(HeaterTab);
      EquipmentTab.Children.Add(HeatExchangerTab);
      EquipmentTab.Children.Add(TankTab);
      EquipmentTab.Children.Add(InstTab);
      EquipmentTab.Children.Add(PipeBTab);

      // 3) Root에 등록 (순서 보장)
      _rootNodes.Add(Overview);
      // Tree order follows these Add calls, not the numeric file prefixes. For example, Home (060)
      // sits before Flowsheet (020), and Keyboard (070) comes after Equipment (120).
      _rootNodes.Add(FileTab);
      //---------------------------------------
      _rootNodes.Add(HomeTab);
      _rootNodes.Add(FlowsheetTab);
      _rootNodes.Add(ViewTab);
      _rootNodes.Add(FormatTab);
      _rootNodes.Add(AnnotationTab);
      _rootNodes.Add(PipeTab);
      _rootNodes.Add(EquipmentTab);
      _rootNodes.Add(KeyMouseTab);
      _rootNodes.Add(AiTab);


      // 4) Flatten nodes (search용)
      _allNodesFlat.Clear();
      // Pre-order walk. For Pipe it yields Pipe, Design (Newtonian), Design (Non-Newtonian),
      // Piping Tab, then Pipe Fittings. A node reachable twice would be listed twice.
      void Flatten(IEnumerable<ManualNode> nodes, List<ManualNode> flat)
      {
        foreach (var n in nodes)
        {
          flat.Add(n);
          if (n.Children.Count > 0) Flatten(n.Children, flat);
        }
      }
      Flatten(_rootNodes, _allNodesFlat);
    }


    /// <summary>
    /// Also raised when SelectNodeInTree sets IsSelected, which is how file-based navigation gets
    /// rendered.
    /// </summary>
    private void TocTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (TocTree.SelectedItem is ManualNode node)
        LoadPage(node);
    }

    /// <summary>
    /// A click made before WebView2 is ready leaves the tree selection changed but renders nothing.
    /// </summary>
    private void LoadPage(ManualNode node)
    {
      if (!_webReady) return;

      _currentNode = node;
      _currentRelativeFileName = node.FileName;
      PageTitle.Text = node.Title;

      // A node without a file shows a short placeholder naming the section instead of an error.
      if (string.IsNullOrWhiteSpace(node.FileName))
      {
        Viewer.NavigateToString(WrapHtml($"<h2>{Escape(node.Title)}</h2><p>Select a page under this section.</p>"));
        return;
      }

      var fullPath = Path.Combine(_manualDir, node.FileName);
      if (!File.Exists(fullPath))
      {
        // The full path is HTML-escaped because it is placed inside markup.
        Viewer.NavigateToString(WrapHtml($"<h2>Missing file</h2><p>{Escape(fullPath)}</p>"));
        return;
      }

      // Files are read as UTF-8 and converted with the shared pipeline, then wrapped in the page
      // template.
      var md = File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
      var htmlBody = Markdig.Markdown.ToHtml(md, _md);

      Viewer.NavigateToString(WrapHtml(htmlBody));
    }

    private string WrapHtml(string bodyHtml)
    {
        return @$"
<!doctype html>
<html>
<head>
  <meta charset='utf-8'>
  <base href='https://manual/'>

  <style>
    body {{
      font-family: Segoe UI, Arial, sans-serif;
      font-size: 14px;
      line-height: 1.65;
      margin: 0;
      padding: 0;
      color: #222;
      background: #fff;
    }}
    .wrap {{
      padding: 14px 16px 24px 16px;
      max-width: 980px;
    }}
    h1, h2, h3 {{
      margin: 18px 0 10px 0;
      line-height: 1.25;
    }}
    code {{
      background: #f4f4f4;
      padding: 2px 5px;
      border-radius: 6px;
    }}
    pre code {{
      display: block;
      padding: 12px;
      overflow: auto;
    }}
    img {{
      max-width: 100%;
      height: auto;
      border: 1px solid #e6e6e6;
      border-radius: 10px;
    }}
    table {{
      border-collapse: collapse;
      width: 100%;
    }}
    th, td {{
      border: 1px solid #e6e6e6;
      padding: 8px;
      text-align: left;
    }}
  </style>

  <!-- ✅ Offline MathJax (put files under Manual/mathjax/...) -->
  <script>
    window.MathJax = {{
      tex: {{
        inlineMath: [['\\\\(','\\\\)'], ['$', '$']],
        displayMath: [['$$','$$'], ['\\\\[','\\\\]']]
      }},
      svg: {{ fontCache: 'global' }}
    }};
  </script>
  <script src='https://manual/Mathjax/es5/tex-mml-chtml.js'></script>
</head>

<body>
  <div class='wrap'>
    {bodyHtml}
  </div>
</body>
</html>";
    }

    /// <summary>
    /// A blank query restores the tree. Otherwise the tree is replaced by a flat list of nodes
    /// whose title or page text contains the query, ignoring case. For example, "valve" lists
    /// Control Valve and Manual Valve, plus any page whose text mentions valves. A matching parent
    /// and its matching child both appear.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      var q = (SearchBox.Text ?? "").Trim();

      if (string.IsNullOrWhiteSpace(q))
      {
        TocTree.ItemsSource = _rootNodes;
        return;
      }

      var matches = _allNodesFlat
        .Where(n => n.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(n.SearchText) && n.SearchText.Contains(q, StringComparison.OrdinalIgnoreCase)))
        .ToList();

      TocTree.ItemsSource = matches;
    }
    
    /// <summary>
    /// Caches raw Markdown, so searches also match markup text such as image paths. Nodes with a
    /// blank or missing file keep a null SearchText and are found by title only.
    /// </summary>
    private void BuildSearchIndex()
    {
      foreach (var node in _allNodesFlat)
      {
        if (string.IsNullOrWhiteSpace(node.FileName)) continue;

        var full = Path.Combine(_manualDir, node.FileName);
        if (!File.Exists(full)) continue;

        node.SearchText = File.ReadAllText(full, System.Text.Encoding.UTF8);
      }
    }

    /// <summary>
    /// Shell execution hands the address to the system's default browser.
    /// </summary>
    private void Home_Click(object sender, RoutedEventArgs e)
    {
      Process.Start(new ProcessStartInfo
      {
        FileName = "https://vendor-home.example",
        UseShellExecute = true
      });
    }

    /// <summary>
    /// '&amp;' is replaced first so the entities added later are not escaped again. "a&lt;b"
    /// becomes "a&amp;lt;b"; replacing '&amp;' last would give "a&amp;amp;lt;b". Quotes are left
    /// alone, so the result belongs in element text only.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // ------------------------------
    // (B) Safe WebView2 initialization
    // ------------------------------
    private async Task InitializeWebView2Async()
    {
      // Store WebView2 user data out of Program Files
      string userData = OBLELIX.Models.AppSettings.Paths.WebView2Directory;
      // Does nothing if the folder already exists.
      Directory.CreateDirectory(userData);

      var env = await CoreWebView2Environment.CreateAsync(
        browserExecutableFolder: null,   // use installed WebView2 Runtime (recommended)
        userDataFolder: userData
      );

      // After this, Viewer.CoreWebView2 is non-null, which the rest of Loaded depends on.
      await Viewer.EnsureCoreWebView2Async(env);
    }

    // ------------------------------
    // (A1) Intercept Markdown link navigation inside WebView2
    // ------------------------------
    private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
      if (string.IsNullOrWhiteSpace(e.Uri)) return;

      // Addresses that do not parse as absolute URIs are not touched.
      if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        return;

      // Map virtual host "manual" -> local Manual folder:
      // Example: https://manual/md/000_Overview.md
      if (!string.Equals(uri.Host, "manual", StringComparison.OrdinalIgnoreCase))
      {
        if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        {
          e.Cancel = true; // prevent navigation inside the WebView
          try
          {
            Process.Start(new ProcessStartInfo
            {
              FileName = uri.AbsoluteUri,
              UseShellExecute = true // hand off to default browser
            });
          }
          catch (Exception)
          {
            // If the shell launch fails, the address is shown so the user can copy it.
            MessageBox.Show(this,
              "Unable to open the browser. Please open the address manually:\n\n" + uri.AbsoluteUri,
              "Open Link",
              MessageBoxButton.OK,
              MessageBoxImage.Warning);
          }
        }
        // Non-web schemes on other hosts fall through here without being cancelled.
        return;
      }

      // uri.AbsolutePath = "/md/000_Overview.md"
      var relative = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));

      // Other files on the manual host, such as a linked image, open in the WebView as usual.
      if (!relative.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        return;

      e.Cancel = true;
      LoadPageByFile(relative);
    }

    // ------------------------------
    // (A1) Load page by relative file name (e.g., "md\\120_Equipment.md")
    // ------------------------------
    private void LoadPageByFile(string relativeFileName)
    {
      // Slashes become backslashes and leading separators are dropped so Path.Combine keeps
      // _manualDir. A rooted second argument would replace it. For example, "/md/x.md" becomes
      // "md\x.md".
      if (!_webReady) return;
      if (string.IsNullOrWhiteSpace(relativeFileName)) return;

      // normalize to Windows separators
      var normalized = relativeFileName.Replace('/', '\\').TrimStart('\\');

      // Updated before the existence check, so it records even a missing file.
      _currentRelativeFileName = normalized;

      var fullPath = Path.Combine(_manualDir, normalized);
      if (!File.Exists(fullPath))
      {
        Viewer.NavigateToString(WrapHtml($"<h2>Missing file</h2><p>{Escape(fullPath)}</p>"));
        return;
      }

      // If the node exists in TOC, select it (keeps TOC in sync)
      var match = _allNodesFlat.FirstOrDefault(x =>
          !string.IsNullOrWhiteSpace(x.FileName) &&
          string.Equals(x.FileName.Replace('/', '\\'), normalized, StringComparison.OrdinalIgnoreCase));

      // For a tree node, rendering happens through SelectNodeInTree's deferred selection, which
      // also sets the title and _currentNode.
      if (match != null)
      {
        SelectNodeInTree(match);
        return;
      }

      // Otherwise just render it without changing the title
      _currentNode = null;
      // A file with no tree entry clears _currentNode and takes its title from the file name, so
      // "md\999_Extra.md" shows as "999_Extra".
      PageTitle.Text = Path.GetFileNameWithoutExtension(normalized);

      var md = File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
      var htmlBody = Markdig.Markdown.ToHtml(md, _md);

      Viewer.NavigateToString(WrapHtml(htmlBody));
    }
    
    // Resolve the Manual folder next to the executable
    private static string GetManualDirectory()
    {
      return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manual");
    }
    
    // ------------------------------
    // (C) Highlight selected node in the left tree
    // ------------------------------
    private void SelectNodeInTree(ManualNode targetNode)
    {
      // Ancestors are expanded first so the containers of nested items can be generated.
      if (targetNode == null) return;

      // First, expand all parents of the target node
      ExpandParents(_rootNodes, targetNode);

      // UI thread may need a moment to render TreeViewItem containers
      Dispatcher.BeginInvoke(new Action(() =>
      {
        // Runs at Background priority so the containers created by the expansion exist before the
        // lookup.
        var item = GetTreeViewItem(TocTree, targetNode);
        if (item != null)
        {
          // An already selected item raises no change event, so render it directly
          if (item.IsSelected) LoadPage(targetNode);
          // For an item that is not yet selected, this raises TocTree_SelectedItemChanged, which
          // renders the page.
          item.IsSelected = true;
          item.BringIntoView();
          // Moves keyboard focus to the tree so the selected entry is visibly highlighted.
          item.Focus();
        }
        else
        {
          // Fallback: still renders the page even if container is not found
          LoadPage(targetNode);
        }
      }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns true if target is in nodes or below them, matching by reference. It expands
    /// ancestors as the recursion unwinds, innermost first. For Control Valve, Instrument is
    /// expanded, then Equipment.
    /// </summary>
    private bool ExpandParents(IEnumerable<ManualNode> nodes, ManualNode target)
    {
      foreach (var node in nodes)
      {
        if (node == target)
          return true;

        if (node.Children.Count > 0 && ExpandParents(node.Children, target))
        {
          // Expand the current node if the target is found within it
          var tvi = GetTreeViewItem(TocTree, node);
          // If a level has no container yet, that level stays collapsed but the search still
          // reports success.
          if (tvi != null)
            tvi.IsExpanded = true;

          return true;
        }
      }
      return false;
    }
    
    /// <summary>
    /// Searches depth-first through generated containers. UpdateLayout forces each child's
    /// containers into existence before descending. Children with no generated container are
    /// skipped, so a node hidden behind them is not found and null is returned.
    /// </summary>
    private TreeViewItem GetTreeViewItem(ItemsControl parent, object target)
    {
      if (parent == null) return null;

      // Direct container lookup
      var item = parent.ItemContainerGenerator.ContainerFromItem(target) as TreeViewItem;
      if (item != null) return item;

      // Recursive search over children containers
      foreach (var child in parent.Items)
      {
        var container = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
        if (container == null) continue;

        // Force layout so child containers exist
        container.UpdateLayout();

        var found = GetTreeViewItem(container, target);
        if (found != null) return found;
      }

      return null;
    }
  }
  
  
  /// <summary>
  /// One tree entry. Nodes are compared by reference everywhere in the window.
  /// </summary>
  public class ManualNode
  {
    public string Title { get; }
    /// <summary>
    /// Relative to the Manual folder. A blank value marks a section with no page of its own.
    /// </summary>
    public string FileName { get; }     // relative path under Manual/
    /// <summary>
    /// Filled by BuildSearchIndex. It stays null before indexing or when the file is missing.
    /// </summary>
    public string SearchText { get; set; } // search cache
    /// <summary>
    /// All nodes get their children in BuildToc, before the tree is bound.
    /// </summary>
    public List<ManualNode> Children { get; } = new List<ManualNode>();

    public ManualNode(string title, string fileName)
    {
      Title = title;
      FileName = fileName;
    }

    /// <summary>
    /// Returns Title, which WPF displays for an item that has no data template.
    /// </summary>
    public override string ToString() => Title;
  }
  
}
