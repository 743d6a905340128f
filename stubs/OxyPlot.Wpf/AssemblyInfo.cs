// Stand-in for OxyPlot.Wpf's assembly attributes: maps the XAML namespace http://oxyplot.org/wpf to OxyPlot.Wpf.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]
