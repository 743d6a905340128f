// Stand-in for Fluent.Ribbon's assembly attributes: maps the XAML namespace urn:fluent-ribbon to Fluent.
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]
[assembly: XmlnsPrefix("urn:fluent-ribbon", "Fluent")]
