/*
 * Builds a WPF Button template by parsing XAML at runtime. A Border named Surface takes the
 * button's Background and Padding and rounds its corners by 7. A trigger swaps its background to a
 * fixed colour while the mouse is over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AionDropTracker.Services
{
    /// <summary>A rounded button template with a hover highlight.</summary>
    internal static class OverlayButtonTemplate
    {
        /// <summary>
        /// Each call parses and returns a new template. The x namespace is declared on the Border
        /// because x:Name is used there, and the trigger reaches it through TargetName. Content is
        /// always centred vertically, whatever the button's VerticalContentAlignment.
        /// </summary>
        internal static ControlTemplate Create() => (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
            " TargetType=\"Button\">\n" +
            "  <Border x:Name=\"Surface\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"" +
            " Background=\"{TemplateBinding Background}\" Padding=\"{TemplateBinding Padding}\"" +
            " CornerRadius=\"7\">\n" +
            "    <ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\"" +
            " VerticalAlignment=\"Center\"/>\n" +
            "  </Border>\n" +
            "  <ControlTemplate.Triggers>\n" +
            "    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Surface\"" +
            " Property=\"Background\" Value=\"#354460\"/></Trigger>\n" +
            "  </ControlTemplate.Triggers>\n</ControlTemplate>");
    }
}
