/*
 * Hosts a SharpGL OpenGL context that renders off screen into a frame buffer and shows each
 * finished frame as a bitmap in the XAML image element. OnApplyTemplate creates the context and
 * the shared event arguments, while Loaded and Unloaded recreate and destroy it as the control
 * enters and leaves the tree. Every size change resets a 2D pixel projection and redraws, and
 * ReDraw raises OpenGLDraw before copying the result into the image. Context creation, resizing
 * and redraws lock the OpenGL instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpGL;
using SharpGL.Enumerations;
using SharpGL.RenderContextProviders;
using SharpGL.Version;
using BitmapHandle = System.IntPtr;

namespace SharpGL.WPF;

public sealed partial class OpenGLControl : UserControl
{
    /// <summary>
    /// The OpenGL arguments.
    /// </summary>
    private OpenGLEventArgs openGLEventArgs;

    /// <summary>
    /// Gets the OpenGL instance.
    /// </summary>
    public OpenGL GL => openGL;

    /// <summary>
    /// Called when OpenGL has been initialized.
    /// </summary>
    [Description("Called when OpenGL has been initialized.")]
    [Category("SharpGL")]
    internal new event EventHandler<OpenGLEventArgs> Initialized;

    /// <summary>
    /// Called whenever OpenGL drawing can should occur.
    /// </summary>
    [Description("Called whenever OpenGL drawing can should occur.")]
    [Category("SharpGL")]
    internal event EventHandler<OpenGLEventArgs> OpenGLDraw;

    /// <summary>
    /// Called when the control is resized - you can use this to do custom viewport projections.
    /// </summary>
    [Description("Called when the control is resized - you can use this to do custom viewport projections.")]
    [Category("SharpGL")]
    internal event EventHandler<OpenGLEventArgs> Resized;

    private readonly OpenGL openGL = new OpenGL();

    private bool contextDestroyed;

    public OpenGLControl()
    {
        InitializeComponent();

        VisualBitmapScalingMode = BitmapScalingMode.Linear;
        VisualEdgeMode = EdgeMode.Unspecified;
        VisualTextHintingMode = TextHintingMode.Fixed;
        VisualTextRenderingMode = TextRenderingMode.Auto;

        Unloaded += OpenGLControl_Unloaded;
        Loaded += OpenGLControl_Loaded;
    }

    private void OpenGLControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The flag is set only by Unloaded, so a control that is unloaded and loaded again gets a
        // fresh context, and Initialized is raised again with the same event arguments.
        if (contextDestroyed)
        {
            contextDestroyed = false;
            lock (openGL)
            {
                openGL.Create(OpenGLVersion.OpenGL3_1, RenderContextType.FBO, 1, 1, 32, null);
            }

            Initialized?.Invoke(this, openGLEventArgs);
        }

        // Subscribing here and unsubscribing in Unloaded keeps one handler per load; the direct
        // call sizes the viewport to the current RenderSize, truncated to whole pixels, so 300.6
        // becomes 300.
        SizeChanged += UserControl1_SizeChanged;
        UserControl1_SizeChanged((int)RenderSize.Width, (int)RenderSize.Height);
    }

    private void OpenGLControl_Unloaded(object sender, RoutedEventArgs e)
    {
        SizeChanged -= UserControl1_SizeChanged;
        openGL.Destroy();
        contextDestroyed = true;
    }

    private void UserControl1_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UserControl1_SizeChanged((int)e.NewSize.Width, (int)e.NewSize.Height);
    }

    private void UserControl1_SizeChanged(int width, int height)
    {
        lock (openGL)
        {
            try
            {
                openGL.Disable(OpenGL.GL_DEPTH_TEST);
                openGL.Disable(OpenGL.GL_DITHER);
                openGL.Disable(OpenGL.GL_COLOR_MATERIAL);
                openGL.Disable(OpenGL.GL_FOG);
                openGL.Enable(OpenGL.GL_BLEND);
                openGL.Hint(HintTarget.PerspectiveCorrection, HintMode.Fastest);
                openGL.Enable(OpenGL.GL_LINE_SMOOTH);
                openGL.BlendFunc(BlendingSourceFactor.SourceAlpha, BlendingDestinationFactor.OneMinusSourceAlpha);
                openGL.SetDimensions(width, height);
                openGL.MatrixMode(MatrixMode.Projection);
                openGL.LoadIdentity();
                // With width 300 and height 200, GL units equal pixels, with (0, 0) at the
                // bottom-left and (300, 200) at the top-right, so y grows upward, unlike in WPF.
                openGL.Ortho(0.0, width, 0.0, height, 0.0, 1.0);
                openGL.Viewport(0, 0, width, height);
                openGL.Disable(OpenGL.GL_CULL_FACE);
                openGL.MatrixMode(MatrixMode.Modelview);
                openGL.LoadIdentity();
                // Shifting by half a unit puts integer coordinates on pixel centres, so a
                // one-pixel line at y 10 covers one pixel row instead of blending across two.
                openGL.Translate(0.5, 0.5, 0.0);
                // Resized fires before the redraw so handlers can adjust projections first; any
                // exception in this sequence, handlers included, is discarded and the remaining
                // steps are skipped.
                Resized?.Invoke(this, openGLEventArgs);
                ReDraw();
            }
            catch
            {
            }
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        lock (openGL)
        {
            openGL.Create(OpenGLVersion.OpenGL3_1, RenderContextType.FBO, 1, 1, 32, null);
        }

        // This single event-argument object is passed with every later Initialized, Resized and
        // OpenGLDraw; until it exists, ReDraw raises no OpenGLDraw.
        openGLEventArgs = new OpenGLEventArgs(GL);
        Initialized?.Invoke(this, openGLEventArgs);
    }

    private static FormatConvertedBitmap Convert32To24BppArgb(BitmapHandle bmpHandle)
    {
        // Wraps the frame buffer's GDI bitmap as a WPF bitmap and converts it to Rgb24, dropping
        // the alpha channel.
        var formatConvertedBitmap = new FormatConvertedBitmap();
        formatConvertedBitmap.BeginInit();
        formatConvertedBitmap.Source = Imaging.CreateBitmapSourceFromHBitmap(bmpHandle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        formatConvertedBitmap.DestinationFormat = PixelFormats.Rgb24;
        formatConvertedBitmap.EndInit();
        return formatConvertedBitmap;
    }

    /// <summary>
    /// Request a redraw.
    /// </summary>
    public void ReDraw()
    {
        lock (openGL)
        {
            if (openGLEventArgs != null)
            {
                OpenGLDraw?.Invoke(this, openGLEventArgs);
            }

            // Flush and Blit bring the frame into the provider's DIB section; only an FBO provider
            // is read back, so other context types leave the image unchanged.
            openGL.Flush();
            openGL.Blit(IntPtr.Zero);
            FBORenderContextProvider fboRenderContextProvider = openGL.RenderContextProvider as FBORenderContextProvider;

            if (fboRenderContextProvider != null)
            {
                BitmapHandle hBitmap = fboRenderContextProvider.InternalDIBSection.HBitmap;

                if (hBitmap != IntPtr.Zero)
                {
                    image.Source = Convert32To24BppArgb(hBitmap);
                }
            }
        }
    }

    /// <summary>
    /// Draws nothing itself; the frame appears through the image element set in ReDraw.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
    }
}
