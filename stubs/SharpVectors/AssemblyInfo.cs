// Stand-in for SharpVectors.Converters.Wpf's assembly attributes: maps its XAML namespace to SharpVectors.Converters.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]
