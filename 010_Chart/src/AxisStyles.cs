using System.Windows;
using System.Windows.Media;

internal sealed class AxisStyles : ChartCanvasBase
{
    private static readonly Brush _Brush1, _Brush2;
    private static readonly Pen _Pen1, _Pen2;

    public AxisStyles()
    {
    }

    static AxisStyles()
    {
        _Brush1 = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21));
        _Brush2 = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));
        _Pen1 = new Pen(_Brush1, 1.0);
        _Pen2 = new Pen(_Brush2, 1.0);
    }

}
