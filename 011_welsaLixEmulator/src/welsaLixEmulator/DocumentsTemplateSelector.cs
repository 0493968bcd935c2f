/*
 * Tells WPF which data template and which container style to use for each pane in the document
 * area. PanesTemplateSelector checks the runtime type of the pane in a fixed order and returns one
 * of four templates assigned through its properties. PanesStyleSelector gives every
 * CharacteristicPaneViewModel the same style. Anything else falls back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace welsaLix.Emulator;

internal sealed class PanesTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    private System.Windows.DataTemplate templateMultiValues;

    private System.Windows.DataTemplate templateValue;

    private System.Windows.DataTemplate templateAscii;

    private System.Windows.DataTemplate templateTab;

    public System.Windows.DataTemplate TemplateMultiValues
    {
        get
        {
            return this.templateMultiValues;
        }
        set
        {
            this.templateMultiValues = value;
        }
    }

    public System.Windows.DataTemplate TemplateValue
    {
        get
        {
            return this.templateValue;
        }
        set
        {
            this.templateValue = value;
        }
    }

    public System.Windows.DataTemplate TemplateAscii
    {
        get
        {
            return this.templateAscii;
        }
        set
        {
            this.templateAscii = value;
        }
    }

    public System.Windows.DataTemplate TemplateTab
    {
        get
        {
            return this.templateTab;
        }
        set
        {
            this.templateTab = value;
        }
    }

    /// <summary>
    /// The checks run in order and the first matching type wins. A template property left unset
    /// makes its pane type get null.
    /// </summary>
    public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
    {
        if (item is DocumentMultiValues)
        {
            return TemplateMultiValues;
        }
        if (item is AsciiDocument)
        {
            return TemplateAscii;
        }
        if (item is TabValueViewModel)
        {
            return TemplateTab;
        }
        if (item is SingleValueViewModel)
        {
            return TemplateValue;
        }
        return base.SelectTemplate(item, container);
    }
}

internal sealed class PanesStyleSelector : System.Windows.Controls.StyleSelector
{
    private System.Windows.Style documentStyle;

    public Style DocumentStyle
    {
        get
        {
            return this.documentStyle;
        }
        set
        {
            this.documentStyle = value;
        }
    }

    /// <summary>
    /// Every pane view model, of any kind, shares one style; other items go to the base selector.
    /// </summary>
    public override System.Windows.Style SelectStyle(object item, System.Windows.DependencyObject container)
    {
        if (item is CharacteristicPaneViewModel)
        {
            return this.DocumentStyle;
        }
        return base.SelectStyle(item, container);
    }
}
