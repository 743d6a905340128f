using OBLELIX.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Fluent;
using OxyPlot;
using OBLELIX.ViewModels;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace OBLELIX;

public partial class MainWindow
{
}
