/*
 * Draws a characteristic's values (value block, curve, map or cuboid) as an interactive 3D surface
 * chart in an offscreen OpenGL framebuffer and shows the result in a WPF image. OnApplyTemplate
 * takes the DataContext, UpdateFromValue copies its axes and values into the
 * _xAchse/_yAchse/_zAchse arrays, UpdateScale derives the bounding box, UpdateMatrix turns that
 * box into scale, translation and projection, and Render draws axes, grid, selected points, the
 * surface and limit planes. The GL context is created on the first non-empty size change and
 * destroyed on unload, and those entry points take _lock. Mouse drag rotates, the wheel zooms or,
 * with Shift, changes the blending setting, and settings changes trigger a reload or redraw.
 */
using welsaLix.Common;
using bravelia.ASAP2;
using SharpGL;
using SharpGL.Enumerations;
using SharpGL.RenderContextProviders;
using SharpGL.Version;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace welsaLix.Emulator
{
	public sealed partial class ChartCtrl : UserControl
	{
		/// <summary>
		/// Shared by OnApplyTemplate, Unloaded, OnRenderSizeChanged, UpdateMatrix and Render;
		/// Monitor locks are reentrant, so UpdateMatrix can call Render while already holding it.
		/// </summary>
		private readonly object _lock = new object();
		public static readonly Color[] DefaultColors =
		{
			Color.FromRgb(25, 70, 255), Color.FromRgb(60, 255, 220), Color.FromRgb(128, 255, 90),
			Color.FromRgb(220, 255, 40), Color.FromRgb(255, 170, 30), Color.FromRgb(255, 40, 20)
		};
		private static readonly Color PointColor = Colors.Black;
		/// <summary>
		/// Used for the marker planes drawn by DrawAchseText.
		/// </summary>
		private static readonly Color MarkerColor = Colors.Blue.FromArgb(0);
		private static readonly Color[] GridColors = { Colors.Black, Colors.White };
		/// <summary>
		/// Gradient palette loaded from the _3DColors setting; GetColorForValue indexes it
		/// directly, so it must hold at least one entry.
		/// </summary>
		private Color[] _predefinedColors;
		private const float Angle = 0;
		private const string Font = "Arial";
		private const double DefaultRotationX = 45;
		private const double DefaultRotationY = 0;
		private const float DefaultDistance = 5;
		/// <summary>
		/// Axis label loops double their step until the number of labels shown is at most this.
		/// </summary>
		private const int MaxAxisLabels = 12;
		private const float TextOffset = 0.375f;
		/// <summary>
		/// Built once the GL context exists and passed to Draw3DPoint for every selected point;
		/// disposed on unload.
		/// </summary>
		private SphereList _sphereList;
		/// <summary>
		/// _translation and _scale are derived in UpdateMatrix from _minimum and _size, and Render
		/// applies them after the camera transform.
		/// </summary>
		private Vector3 _translation;
		private Vector3 _scale;
		/// <summary>
		/// The inverse of _scale times the selection size, so spheres keep equal extent on every
		/// axis after the data scale is applied.
		/// </summary>
		private Vector3 _pointScale;
		/// <summary>
		/// Bounding box of the plotted data, filled by UpdateScale; _size is always _maximum minus
		/// _minimum per axis.
		/// </summary>
		private Vector3 _minimum;
		private Vector3 _maximum;
		private Vector3 _size;
		private DocumentMultiValues _parentValue;
		/// <summary>
		/// X axis values; for a value block these are just the indices 0..n-1.
		/// </summary>
		private double[] _xAchse;
		private double[] _yAchse;
		/// <summary>
		/// Third axis of a cuboid; the layer shown is chosen by ZAxisIdx.
		/// </summary>
		private double[] _zAchseValues;
		/// <summary>
		/// DrawAchseText runs only when this is non-null; entry 0 is an X position and entry 1 a Y
		/// position for the marker planes, labelled by the matching _yAchseString entries.
		/// </summary>
		private double[] _yAchse3D;
		private string[] _yAchseString;
		/// <summary>
		/// Values indexed [x, y, layer]. Value blocks and curves get a Y dimension of 2 holding the
		/// same value twice, so a 1D series is drawn as a flat ribbon.
		/// </summary>
		private double[,,] _zAchse;
		/// <summary>
		/// Selection mask indexed [x, y]; null means nothing is selected and no points are drawn.
		/// </summary>
		private bool[,] _zSelected;
		/// <summary>
		/// Rotations in degrees; the remainder in OnPreviewMouseMove keeps them between -360 and
		/// 360, sign included.
		/// </summary>
		private double _rotationX = DefaultRotationX;
		private double _rotationY;
		private bool _mouseDown;
		/// <summary>
		/// Camera distance, kept between 0 and 20 by the mouse wheel handler.
		/// </summary>
		private float _zDistance = DefaultDistance;
		private Point _lastPosition;
		private OpenGL _glInstance;
		/// <summary>
		/// Set before the creation attempt, so a failed context creation is not retried until
		/// Unloaded clears it; _glInstance then stays null and every draw path returns early.
		/// </summary>
		private bool _initialized;
		/// <summary>
		/// _matrixProjection is set in UpdateMatrix and restored in Restore; _matrixModelView is
		/// captured in Save and used by Project.
		/// </summary>
		private Matrix4x4 _matrixProjection;
		private Matrix4x4 _matrixModelView;

		public ChartCtrl()
		{
			InitializeComponent();
			VisualBitmapScalingMode = BitmapScalingMode.Linear;
			VisualEdgeMode = EdgeMode.Unspecified;
			VisualTextHintingMode = TextHintingMode.Fixed;
			VisualTextRenderingMode = TextRenderingMode.Auto;
			// Each integer of the _3DColors setting is turned into a colour by ColorFromInt.
			_predefinedColors = ((IEnumerable<int>)welsaLix.Emulator.Properties.Settings.Default._3DColors)
				.Select(value => value.ColorFromInt())
				.ToArray();
		}

		#region EventHandler

		/// <summary>
		/// Tessellation value for SphereList, taken from the _3DPrecision setting and truncated to
		/// an int.
		/// </summary>
		private static int GetPrecision()
		{
			return (int)(welsaLix.Emulator.Properties.Settings.Default._3DPrecision*2/2);
		}

		/// <summary>
		/// Interpolates each channel on squared linear (scRGB) values, result = sqrt(alpha*max² +
		/// (1-alpha)*min²), which keeps the midpoint brighter than plain linear mixing: with min
		/// ScR 0, max ScR 1 and alpha 0.5 the red channel is sqrt(0.5) ≈ 0.707. Alpha 0 yields
		/// minColor, alpha 1 maxColor, and the result is always opaque.
		/// </summary>
		private static Color MixColors(Color minColor, Color maxColor, float alpha)
		{
			var r = (float)Math.Sqrt(alpha*maxColor.ScR*maxColor.ScR +
			                         (1 - alpha)*minColor.ScR*minColor.ScR);
			var g = (float)Math.Sqrt(alpha*maxColor.ScG*maxColor.ScG +
			                         (1 - alpha)*minColor.ScG*minColor.ScG);
			var b = (float)Math.Sqrt(alpha*maxColor.ScB*maxColor.ScB +
			                         (1 - alpha)*minColor.ScB*minColor.ScB);
			return Color.FromScRgb(1, r, g, b);
		}

		/// <summary>
		/// A precision change reloads the data but keeps the selection (updateOnlyValue true);
		/// display toggles only redraw; a palette change reloads _predefinedColors before
		/// redrawing.
		/// </summary>
		private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DPrecision):
					UpdateFromValue(true);
					break;
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DBlending):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DParabolicHeightmap):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DWireFrame):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DShowAxes):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DShowLimits):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DShowSupportPoint):
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground):
					Render();
					break;
				case nameof(welsaLix.Emulator.Properties.Settings.Default._3DColors):
					_predefinedColors =
						((IEnumerable<int>)welsaLix.Emulator.Properties.Settings.Default._3DColors)
						.Select(value => value.ColorFromInt()).ToArray();
					Render();
					break;
			}
		}

		/// <summary>
		/// Restores the default camera angles and distance.
		/// </summary>
		private void MenuItemReset_Click(object sender, RoutedEventArgs e)
		{
			_rotationY = DefaultRotationY;
			_rotationX = DefaultRotationX;
			_zDistance = DefaultDistance;
			Render();
		}

		/// <summary>
		/// Rotates only while the left button is held; each pixel of movement adds 0.5 degree, so
		/// dragging 20 pixels down adds 10 degrees around X and dragging sideways rotates around Y.
		/// </summary>
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			if (!_mouseDown)
			{
				return;
			}
			var currentPoint = e.GetPosition(this);
			_rotationX += (currentPoint.Y - _lastPosition.Y)*0.5;
			_rotationX %= 360;
			_rotationY += (currentPoint.X - _lastPosition.X)*0.5;
			_rotationY %= 360;
			Render();
			// Stored after rendering so the next delta is measured from this position.
			_lastPosition = currentPoint;
		}

		/// <summary>
		/// Only a left-button press starts a drag.
		/// </summary>
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				return;
			}
			_lastPosition = e.GetPosition(this);
			_mouseDown = true;
		}

		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseUp(e);
			_mouseDown = false;
		}

		/// <summary>
		/// With Shift held, the wheel changes the _3DBlending setting by 10 per notch, clamped to
		/// 0..255; the settings PropertyChanged event then reaches Default_PropertyChanged, which
		/// redraws, so no Render call is needed here.
		/// </summary>
		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			base.OnPreviewMouseWheel(e);
			if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
			{
				int newblending = welsaLix.Emulator.Properties.Settings.Default._3DBlending;
				if (e.Delta > 0)
				{
					newblending += 10;
				}
				else if (e.Delta < 0)
				{
					newblending -= 10;
				}
				welsaLix.Emulator.Properties.Settings.Default._3DBlending =
					(byte)Math.Min(255, Math.Max(0, newblending));
				return;
			}
			// Wheel down moves the camera 0.5 further away, wheel up 0.5 closer, clamped to 0..20.
			var temp = _zDistance;
			temp += e.Delta < 0 ? 0.5f : -0.5f;
			if (temp < 0)
			{
				temp = 0;
			}
			else if (temp > 20)
			{
				temp = 20;
			}
			_zDistance = temp;
			Render();
		}

		/// <summary>
		/// Ends the drag so a button released outside the control does not leave rotation active.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			_mouseDown = false;
			base.OnMouseLeave(e);
		}

		/// <summary>
		/// Nothing is drawn here; the frame reaches the screen through the image element's Source,
		/// set at the end of Render.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
		}

		/// <summary>
		/// The DataContext is read here only; if it is not a DocumentMultiValues, _parentValue is
		/// null and UpdateFromValue returns without data. Also subscribes to settings changes,
		/// undone in UserControl_Unloaded.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			lock (_lock)
			{
				_parentValue = DataContext as DocumentMultiValues;
				UpdateFromValue(false);
				welsaLix.Emulator.Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;
			}
		}

		/// <summary>
		/// Releases the GL resources and clears _initialized, so the next non-empty size change
		/// creates a new context.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			lock (_lock)
			{
				welsaLix.Emulator.Properties.Settings.Default.PropertyChanged -= Default_PropertyChanged;
				_sphereList?.Dispose();
				_sphereList = null;
				_glInstance?.Destroy();
				_glInstance = null;
				_initialized = false;
			}
		}

		/// <summary>
		/// A zero width or height is skipped, as the viewport and aspect ratio need a positive
		/// size.
		/// </summary>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			var width = (int)sizeInfo.NewSize.Width;
			var height = (int)sizeInfo.NewSize.Height;
			if (width == 0 || height == 0)
			{
				return;
			}
			lock (_lock)
			{
				Matrix4x4 projection;
				if (!_initialized)
				{
					_initialized = true;
					try
					{
						_glInstance = new OpenGL();
						// The framebuffer context is created at 1x1 with 32 bits per pixel and
						// resized to the control by SetDimensions below.
						if (!_glInstance.Create(OpenGLVersion.OpenGL2_1, RenderContextType.FBO, 1, 1, 32, null))
						{
							throw new Exception(this.GetResourceStr(@"OpenGlInitError"));
						}
						// The sphere list needs the new context, so it is built only after Create
						// succeeds.
						_sphereList = new SphereList(_glInstance, GetPrecision());
					}
					catch (Exception ex)
					{
						_glInstance?.Destroy();
						_glInstance = null;
						this.ShowMessageBox(MessageBoxImage.Error, ex.Message);
						return;
					}
				}
				if (_glInstance == null)
				{
					return;
				}
				// Blending with source alpha over one-minus-source-alpha is what lets the
				// _3DBlending alpha and the limit planes show through; depth testing keeps near
				// geometry in front.
				_glInstance.Disable(OpenGL.GL_BLEND);
				_glInstance.Disable(OpenGL.GL_FOG);
				_glInstance.Disable(OpenGL.GL_LINE_SMOOTH);
				_glInstance.Disable(OpenGL.GL_LIGHTING);
				_glInstance.Enable(OpenGL.GL_POLYGON_SMOOTH);
				_glInstance.Enable(OpenGL.GL_DEPTH_TEST);
				_glInstance.Hint(HintTarget.PolygonSmooth, HintMode.Nicest);
				_glInstance.Hint(HintTarget.LineSmooth, HintMode.Nicest);
				_glInstance.Enable(OpenGL.GL_BLEND);
				_glInstance.BlendFunc(BlendingSourceFactor.SourceAlpha,
					BlendingDestinationFactor.OneMinusSourceAlpha);
				_glInstance.Viewport(0, 0, width, height);
				_glInstance.SetDimensions(width, height);
				_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Projection);
				_glInstance.LoadIdentity();
				// This projection is only provisional; UpdateMatrix computes the same matrix again
				// and stores it in _matrixProjection for Restore and Project.
				Matrix4x4.Perspective(1, (float)ActualWidth/(float)ActualHeight, 0.1f, 100, out projection);
				_glInstance.LoadMatrix((double[])projection);
				_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Modelview);
				_glInstance.LoadIdentity();
				UpdateMatrix();
			}
		}

		#endregion EventHandler

		#region Methods

		/// <summary>
		/// Copies the current value into the chart arrays, then recomputes the bounds and, if the
		/// control has a size, the matrices and the frame. Only the four shown characteristic types
		/// are supported; any other throws NotSupportedException.
		/// </summary>
		public void UpdateFromValue(bool updateOnlyValue)
		{
			_yAchse3D = null;
			_yAchseString = null;
			if (_parentValue == null)
			{
				return;
			}
			var val = _parentValue.Value.Value;
			int length;
			int length3;
			switch (val.CharType)
			{
				// A value block is capped at 256 entries and plotted against its index: values [3,
				// 5] give _xAchse {0, 1}, _zAchse[0, *, 0] = 3 and _zAchse[1, *, 0] = 5.
				case CHAR_TYPE.VAL_BLK:
					var dblArr = (double[])val.Value;
					length = Math.Min(256, dblArr.Length);
					_xAchse = new double[length];
					_yAchse = new double[] { 0, 1 };
					_zAchse = new double[length, 2, 1];
					for (var i = 0; i < length; i++)
					{
						_xAchse[i] = i;
						var dValue = dblArr[i];
						_zAchse[i, 0, 0] = dValue;
						_zAchse[i, 1, 0] = dValue;
					}
					break;
				case CHAR_TYPE.CURVE:
					_xAchse = val.AxisValue[0];
					_yAchse = new double[] { 0, 1 };
					var curveVal = (double[])val.Value;
					// If axis and values differ in length, only the common part is copied, so
					// _zAchse can be shorter than _xAchse.
					length = Math.Min(_xAchse.Length, curveVal.GetLength(0));
					_zAchse = new double[length, 2, 1];
					for (var i = 0; i < length; i++)
					{
						var dValue = curveVal[i];
						_zAchse[i, 0, 0] = dValue;
						_zAchse[i, 1, 0] = dValue;
					}
					break;
				case CHAR_TYPE.MAP:
					_xAchse = val.AxisValue[0];
					_yAchse = val.AxisValue[1];
					var mapVal = (double[,])val.Value;
					length = Math.Min(_xAchse.Length, mapVal.GetLength(0));
					length3 = Math.Min(_yAchse.Length, mapVal.GetLength(1));
					_zAchse = new double[length, length3, 1];
					for (var i = 0; i < length; i++)
					{
						for (var i2 = 0; i2 < length3; i2++)
						{
							_zAchse[i, i2, 0] = mapVal[i, i2];
						}
					}
					break;
				// Unlike the other cases, the array is allocated at the full axis lengths and only
				// the overlapping part is copied, so cells beyond the data stay 0.
				case CHAR_TYPE.CUBOID:
					var cuboidVal = (double[,,])val.Value;
					_xAchse = val.AxisValue[0];
					_yAchse = val.AxisValue[1];
					_zAchseValues = val.AxisValue[2];
					length = Math.Min(_xAchse.Length, cuboidVal.GetLength(0));
					length3 = Math.Min(_yAchse.Length, cuboidVal.GetLength(1));
					var length4 = Math.Min(_zAchseValues.Length, cuboidVal.GetLength(2));
					_zAchse = new double[_xAchse.Length, _yAchse.Length, _zAchseValues.Length];
					for (var i = 0; i < length; i++)
					{
						for (var i2 = 0; i2 < length3; i2++)
						{
							for (var i3 = 0; i3 < length4; i3++)
							{
								_zAchse[i, i2, i3] = cuboidVal[i, i2, i3];
							}
						}
					}
					break;
				default:
					throw new NotSupportedException(val.CharType.ToString());
			}
			// The cuboid layer to show; a negative ZAxisIdx is treated as layer 0.
			UpdateScale((A2LCHARACTERISTIC)val.Characteristic, Math.Max(0, _parentValue.Value.ZAxisIdx));
			// A full reload clears the selection, while a value-only update keeps it.
			if (!updateOnlyValue)
			{
				_zSelected = null;
			}
			// Before layout there is no size for the projection; OnRenderSizeChanged calls
			// UpdateMatrix once the control is sized.
			if (ActualWidth < 1 || ActualHeight < 1)
			{
				return;
			}
			UpdateMatrix();
		}

		/// <summary>
		/// Switches to 2D screen drawing: pushes the model-view matrix, keeps a copy in
		/// _matrixModelView for Project, and loads a pixel orthographic projection with the origin
		/// at the bottom left. Restore must follow to rebalance the matrix stack.
		/// </summary>
		private void Save()
		{
			_glInstance.PushMatrix();

			var matrix = new float[16];
			_glInstance.GetFloat(OpenGL.GL_MODELVIEW_MATRIX, matrix);

			_matrixModelView = new Matrix4x4(matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5], matrix[6],
				matrix[7], matrix[8], matrix[9], matrix[10], matrix[11], matrix[12], matrix[13], matrix[14],
				matrix[15]);

			_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Projection);
			_glInstance.LoadIdentity();
			_glInstance.Ortho2D(0, ActualWidth, 0, ActualHeight);

			_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Modelview);
			_glInstance.LoadIdentity();
		}

		/// <summary>
		/// Undoes Save by reloading the perspective projection and popping the saved model-view
		/// matrix.
		/// </summary>
		private void Restore()
		{
			_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Projection);
			_glInstance.LoadIdentity();
			_glInstance.LoadMatrix((double[])_matrixProjection);

			_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Modelview);
			_glInstance.LoadIdentity();

			_glInstance.PopMatrix();
		}

		/// <summary>
		/// Maps a data point to pixels with the model-view matrix captured in Save and the
		/// perspective projection, dividing X and Y by the transformed Z and mapping -1..1 to
		/// 0..size; a point at X 0 lands at ActualWidth/2. Y grows upward, matching the
		/// orthographic projection set by Save.
		/// </summary>
		private void Project(ref Vector3 inPoint, out int screenX, out int screenY)
		{
			var result = Vector3.Transform(ref inPoint, ref _matrixModelView);
			result = Vector3.Transform(ref result, ref _matrixProjection);
			result.X /= result.Z;
			result.Y /= result.Z;

			screenX = (int)((result.X + 1)*(float)(ActualWidth/2));
			screenY = (int)((result.Y + 1)*(float)(ActualHeight/2));
		}

		/// <summary>
		/// Scales the data box so X and Y span 1.5 units and Z spans 1: an X range of 0..100 gives
		/// _scale.X 0.015. A zero span gives an infinite scale, but Render returns before drawing
		/// when the X or Y span is zero.
		/// </summary>
		private void UpdateMatrix()
		{
			lock (_lock)
			{
				if (_glInstance == null)
				{
					return;
				}
				try
				{
					_scale = new Vector3(1.5f/_size.X, 1.5f/_size.Y, 1/_size.Z);
					// The selection size setting divided by 35 is the sphere size in scaled units;
					// a setting of 7 gives 0.2.
					var selectionSize = welsaLix.Emulator.Properties.Settings.Default._3DSelectionSize/35f;
					_pointScale = new Vector3(selectionSize/_scale.X, selectionSize/_scale.Y,
						selectionSize/_scale.Z);
					// X and Y are centred on the origin; Z minimum is moved to -size.Z/35 in data
					// units, which is -1/35 after scaling.
					_translation = new Vector3(-(_size.X/2f) - _minimum.X, -(_size.Y/2f) - _minimum.Y,
						-(_size.Z/35f) - _minimum.Z);
					_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Projection);
					_glInstance.LoadIdentity();
					Matrix4x4.Perspective(1, (float)ActualWidth/(float)ActualHeight, 0.1f, 100, out _matrixProjection);
					_glInstance.LoadMatrix((double[])_matrixProjection);
					_glInstance.MatrixMode(SharpGL.Enumerations.MatrixMode.Modelview);
					_glInstance.LoadIdentity();
					Render();
				}
				catch
				{
					// ignored
				}
			}
		}

		/// <summary>
		/// Computes the bounding box from the axes and the chosen layer. When auto-scaling is off,
		/// Z is forced to the conversion's lower and upper limits, and value blocks and curves get
		/// fixed X or Y ranges that the data loop can only widen.
		/// </summary>
		private void UpdateScale(A2LCHARACTERISTIC ch, int zValueOffset)
		{
			_minimum = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			_maximum = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			var min = (float)((A2LCONVERSION_REF)ch).LowerLimit;
			var max = (float)((A2LCONVERSION_REF)ch).UpperLimit;
			var userLimit = !welsaLix.Emulator.Properties.Settings.Default._3DAutoScale;
			if (userLimit)
			{
				switch (ch.CharType)
				{
					case CHAR_TYPE.CURVE:
						_minimum.Y = 0;
						_maximum.Y = 1;
						break;

					case CHAR_TYPE.VAL_BLK:
						_minimum.X = 0;
						_maximum.X = ch.getNumberOfElements() - 1;
						_minimum.Y = 0;
						_maximum.Y = 1;
						break;

					default:
						break;
				}
			}
			// The Y axis is the same for every X, so its bounds are collected only in the pass
			// with i == 0.
			for (var i = _zAchse.GetLength(0) - 1; i >= 0; i--)
			{
				var xValue = (float)_xAchse[i];
				_minimum.X = Math.Min(_minimum.X, xValue);
				_maximum.X = Math.Max(_maximum.X, xValue);
				for (var i2 = _zAchse.GetLength(1) - 1; i2 >= 0; i2--)
				{
					if (i == 0)
					{
						var yValue = (float)_yAchse[i2];
						_minimum.Y = Math.Min(_minimum.Y, yValue);
						_maximum.Y = Math.Max(_maximum.Y, yValue);
					}
					var zValue = (float)_zAchse[i, i2, zValueOffset];
					_minimum.Z = Math.Min(_minimum.Z, zValue);
					_maximum.Z = Math.Max(_maximum.Z, zValue);
				}
			}
			if (userLimit)
			{
				_minimum.Z = min;
				_maximum.Z = max;
			}
			_size.X = _maximum.X - _minimum.X;
			_size.Y = _maximum.Y - _minimum.Y;
			_size.Z = _maximum.Z - _minimum.Z;
			// A flat data set in auto-scale mode gets a range of one unit below and above, clamped
			// to fixed bounds: all values 5 give Z 4..6 and size 2. With user limits the span is
			// left as it is.
			if (_size.Z == 0)
			{
				if (!userLimit)
				{
					_minimum.Z = Math.Max(_minimum.Z - 1, -32);
					_maximum.Z = Math.Min(_maximum.Z + 1, 511);
					_size.Z = _maximum.Z - _minimum.Z;
				}
			}
			else
			{
				// An infinite or NaN span falls back to a fixed Z range so the scale stays finite.
				if (float.IsInfinity(_size.Z) || float.IsNaN(_size.Z))
				{
					_minimum.Z = -32;
					_maximum.Z = 511;
					_size.Z = _maximum.Z - _minimum.Z;
				}
			}
		}

		/// <summary>
		/// Clears to the background colour and, when the data box has width and depth, draws the
		/// scene under the model-view stack, then blits the framebuffer into its DIB section and
		/// shows it in the image. An early return skips the blit, so the image keeps its previous
		/// frame.
		/// </summary>
		private void Render()
		{
			lock (_lock)
			{
				if (_glInstance == null)
				{
					return;
				}
				var bgColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground
					? Color.FromRgb(82, 82, 82)
					: Colors.White;
				_glInstance.ClearColor(bgColor.R/255f, bgColor.G/255f, bgColor.B/255f, 0);
				_glInstance.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);
				if (_maximum.X == _minimum.X || _minimum.Y == _maximum.Y)
				{
					return;
				}
				if (_yAchse == null)
				{
					return;
				}

				_glInstance.PushMatrix();

				#region Position

				// Applied to vertices in reverse order: the model is first turned 45 degrees about
				// Z and 315 degrees about X, then by the user's Y and X rotations, and finally
				// pushed back by _zDistance.
				_glInstance.Translate(0f, 0f, -_zDistance);
				_glInstance.Rotate(_rotationX, 1d, 0d, 0d);
				_glInstance.Rotate(_rotationY, 0d, 1d, 0d);
				_glInstance.Rotate(315d, 1d, 0d, 0d);
				_glInstance.Rotate(DefaultRotationX, 0d, 0d, 1d);

				#endregion Position

				#region Scale

				// The translation is applied to vertices first, in data units, and the result is
				// then scaled into the normalized box.
				_glInstance.Scale(_scale.X, _scale.Y, _scale.Z);
				_glInstance.Translate(_translation.X, _translation.Y, _translation.Z);

				#endregion Scale

				#region Axis

				var parentValue = _parentValue.Value.Value;
				if (welsaLix.Emulator.Properties.Settings.Default._3DShowAxes)
				{
					bool yAchseFront;
					bool xAchseLeft;
					// Labels, the floor and the walls go on the sides chosen from the current
					// rotation.
					LeftSideXY(out yAchseFront, out xAchseLeft);
					DrawAchse(parentValue, yAchseFront, xAchseLeft);
					DrawMesh(yAchseFront, xAchseLeft);
				}
				_glInstance.Color(PointColor.R, PointColor.G, PointColor.B);

				#endregion Axis

				#region Points

				var zOffset = Math.Max(0, _parentValue.Value.ZAxisIdx);
				// Spheres are drawn only for selected cells.
				for (var i2 = _yAchse.Length - 1; i2 >= 0; i2--)
				{
					for (var i = _xAchse.Length - 1; i >= 0; i--)
					{
						if (!HasZSelected(i, i2))
						{
							continue;
						}
						Draw3DPoint(_xAchse[i], _yAchse[i2], _zAchse[i, i2, zOffset]);
					}
				}

				// Draws the coloured surface after the selected points.
				DrawHexGrid(zOffset);

				if (_yAchse3D != null)
				{
					DrawAchseText(parentValue);
				}

				#endregion Points

				#region Limits

				if (welsaLix.Emulator.Properties.Settings.Default._3DShowLimits)
				{
					DrawOverLimit(parentValue);
				}

				#endregion Limits

				_glInstance.PopMatrix();
			}
			_glInstance.Flush();
			_glInstance.Blit(IntPtr.Zero);
			var provider = _glInstance.RenderContextProvider as FBORenderContextProvider;
			if (provider == null)
			{
				return;
			}
			var hBitmap = provider.InternalDIBSection.HBitmap;
			if (hBitmap == IntPtr.Zero) return;
			image.Source = hBitmap.GetFormatedBitmapSource();
		}

		/// <summary>
		/// Picks the sides for the axis labels and walls from the rotation bands. With _rotationX
		/// 45 and _rotationY 0, visibleX, yAchseFront and xAchseLeft are all true; when _rotationX
		/// lies outside the listed bands both choices are inverted. Negative angles from the mouse
		/// remainder are covered by the negative bounds.
		/// </summary>
		private void LeftSideXY(out bool yAchseFront, out bool xAchseLeft)
		{
			var visibleX = _rotationX >= 135 && _rotationX <= 225 || _rotationX >= 315 || _rotationX <= 45;
			yAchseFront = _rotationY > -45 && _rotationY < 135 || _rotationY <= -225 || _rotationY >= 315;
			yAchseFront = visibleX ? yAchseFront : !yAchseFront;
			xAchseLeft = _rotationY > -135 && _rotationY < 45 || _rotationY <= -315 || _rotationY >= 225;
			xAchseLeft = visibleX ? xAchseLeft : !xAchseLeft;
		}

		/// <summary>
		/// Draws every label as 2D text at projected positions, between Save and the Restore in the
		/// finally block, which keeps the matrix stack balanced even if a label throws. Font size
		/// falls as the camera moves away: 800x600 at distance 5 gives (700)/(40) = 17.5, and unit
		/// captions get 2 more.
		/// </summary>
		private void DrawAchse(ICharValue parentValue, bool yAchseFront, bool xAchseLeft)
		{
			try
			{
				var fontRatio = (float)(ActualWidth + ActualHeight)/2f/(_zDistance*8f);
				var offset = fontRatio + 2;
				Save();
				var fontColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground
					? Colors.Yellow
					: Colors.Blue;
				int screenX;
				int screenY;
				float pointX;
				float pointY;
				int step;
				var charType = parentValue?.CharType;
				// Y axis labels exist only for characteristic types with a second axis.
				var hasYAchse = charType == CHAR_TYPE.MAP || charType == CHAR_TYPE.CUBOID ||
				                charType == CHAR_TYPE.CUBE_4 || charType == CHAR_TYPE.CUBE_5;
				if (hasYAchse)
				{
					pointX = yAchseFront ? _maximum.X : _minimum.X;
					var strUnit = parentValue.UnitAxis[1];
					if (!string.IsNullOrEmpty(strUnit))
					{
						var startPoint = new Vector3()
						{
							X = pointX,
							Y = _maximum.Y - _size.Y/2,
							Z = _maximum.Z + _size.Z/100
						};
						Project(ref startPoint, out screenX, out screenY);
						_glInstance.DrawText(screenX, screenY, fontColor.ScR, fontColor.ScG, fontColor.ScB, Font,
							offset, $"[{strUnit}]");
					}
					pointX = yAchseFront ? _minimum.X - _size.X/50 : _maximum.X + _size.X/50;
					step = 1;
					// With 30 Y entries the step goes 1 → 2 → 4 (30/4 = 7 ≤ 12), so entries 0, 4,
					// ..., 28 are labelled. In min/max mode the step stays 1 and the loop skips
					// all inner entries.
					while (!welsaLix.Emulator.Properties.Settings.Default._3DShowOnlyMinMaxAxisValues &&
					       _yAchse.Length/step > MaxAxisLabels)
					{
						step = step << 1;
					}
					for (var i = 0; i < _yAchse.Length; i += step)
					{
						if (welsaLix.Emulator.Properties.Settings.Default._3DShowOnlyMinMaxAxisValues)
						{
							if (i > 0 && i < _yAchse.Length - 1)
							{
								continue;
							}
						}
						// A Y label is highlighted when any cell in that Y row is selected.
						var yColor = HsaYZSelected(i)
							? welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.Yellow : Colors.Blue
							: welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.White : Colors.Black;
						var point = new Vector3()
						{
							X = pointX,
							Y = (float)_yAchse[i],
							Z = _minimum.Z
						};
						Project(ref point, out screenX, out screenY);
						_glInstance.DrawText(screenX, screenY, yColor.ScR, yColor.ScG, yColor.ScB, Font, fontRatio,
							parentValue.toSingleValue(-1, i, 0));
					}
				}
				if (hasYAchse || charType == CHAR_TYPE.CURVE)
				{
					pointY = xAchseLeft ? _maximum.Y : _minimum.Y;
					var strUnit = parentValue.UnitAxis[0];
					if (!string.IsNullOrEmpty(strUnit))
					{
						var startPoint = new Vector3
						{
							X = _maximum.X - _size.X/2,
							Y = pointY,
							Z = _maximum.Z + _size.Z/50
						};
						Project(ref startPoint, out screenX, out screenY);
						_glInstance.DrawText(screenX, screenY, fontColor.ScR, fontColor.ScG, fontColor.ScB, Font,
							offset, $"[{strUnit}]");
					}
				}
				pointY = xAchseLeft ? _minimum.Y - _size.Y/50 : _maximum.Y + _size.Y/50;
				step = 1;
				while (!welsaLix.Emulator.Properties.Settings.Default._3DShowOnlyMinMaxAxisValues &&
				       _xAchse.Length/step > MaxAxisLabels)
				{
					step = step << 1;
				}
				for (var i = 0; i < _xAchse.Length; i += step)
				{
					if (welsaLix.Emulator.Properties.Settings.Default._3DShowOnlyMinMaxAxisValues)
					{
						if (i > 0 && i < _xAchse.Length - 1)
						{
							continue;
						}
					}
					var xColor = HsaZSelected(i)
						? welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.Yellow : Colors.Blue
						: welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.White : Colors.Black;
					var point = new Vector3()
					{
						X = (float)_xAchse[i],
						Y = pointY,
						Z = _minimum.Z
					};
					Project(ref point, out screenX, out screenY);
					// Value blocks show 1-based element numbers.
					var str = parentValue.CharType == CHAR_TYPE.VAL_BLK
						? (i + 1).ToString()
						: parentValue.toSingleValue(i, -1, 0);
					_glInstance.DrawText(screenX, screenY, xColor.ScR, xColor.ScG, xColor.ScB, Font, fontRatio, str);
				}
				// The value unit is placed at mid height beside the Z axis.
				var strUnit4 =
					parentValue.Unit;
				if (!string.IsNullOrEmpty(strUnit4))
				{
					var startX = yAchseFront ? _minimum.X - _size.X/50 : _maximum.X + _size.X/50;
					var startY = xAchseLeft ? _maximum.Y : _minimum.Y;
					var startPoint = new Vector3
					{
						X = startX,
						Y = startY,
						Z = _maximum.Z - _size.Z/2
					};
					Project(ref startPoint, out screenX, out screenY);
					_glInstance.DrawText(screenX, screenY, fontColor.ScR, fontColor.ScG, fontColor.ScB, Font,
						offset, $"[{strUnit4}]");
				}
				fontColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground
					? Colors.White
					: Colors.Black;
				// Six Z labels from minimum to maximum in steps of a fifth of the span: 0..100
				// gives 0, 20, ..., 100, formatted with the value's decimal count in invariant
				// culture. In min/max mode only the first and last are drawn.
				var maxStep = 5f;
				var step2 = _size.Z/maxStep;
				var zPos = _minimum.Z;
				var startX2 = yAchseFront ? _maximum.X + _size.X/50 : _minimum.X - _size.X/50;
				var startY2 = xAchseLeft ? _minimum.Y : _maximum.Y;
				var format = $"F{parentValue.DecimalCount}";
				for (var k = 0; k < maxStep + 1; k++)
				{
					if (!welsaLix.Emulator.Properties.Settings.Default._3DShowOnlyMinMaxAxisValues || k <= 0 ||
					    k >= maxStep)
					{
						var point = new Vector3()
						{
							X = startX2,
							Y = startY2,
							Z = zPos
						};
						Project(ref point, out screenX, out screenY);
						var valueStr = zPos.ToString(format, CultureInfo.InvariantCulture);
						_glInstance.DrawText(screenX, screenY, fontColor.ScR, fontColor.ScG, fontColor.ScB, Font,
							fontRatio, valueStr);
					}
					zPos += step2;
				}
			}
			finally
			{
				Restore();
			}
		}

		/// <summary>
		/// Draws a marker plane across the full Y range at X = _yAchse3D[0] and across the full X
		/// range at Y = _yAchse3D[1], each only when inside the data box, with its caption written
		/// on both sides. Back-face culling keeps each caption copy visible only from its own side.
		/// </summary>
		private void DrawAchseText(ICharValue parentValue)
		{
			_glInstance.PolygonMode(FaceMode.FrontAndBack, PolygonMode.Filled);
			var point1 = _yAchse3D.Length != 0 ? _yAchse3D[0] : double.NaN;
			var point2 = _yAchse3D.Length > 1 ? _yAchse3D[1] : double.NaN;
			var colorLine = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.White : Colors.Black;
			// Scaling text by the camera distance keeps its on-screen size roughly constant while
			// zooming.
			var lineMutiplier = 0.01f*_zDistance;
			if (!double.IsNaN(point1) && point1 >= _minimum.X && point1 <= _maximum.X)
			{
				_glInstance.Color(MarkerColor.R, MarkerColor.R, MarkerColor.B, MarkerColor.A);
				_glInstance.Begin(BeginMode.Quads);
				_glInstance.Vertex(point1, _yAchse[0], (double)_maximum.Z);
				_glInstance.Vertex(point1, _yAchse[_yAchse.Length - 1], (double)_maximum.Z);
				_glInstance.Vertex(point1, _yAchse[_yAchse.Length - 1], (double)_minimum.Z);
				_glInstance.Vertex(point1, _yAchse[0], (double)_minimum.Z);
				_glInstance.End();
				var offset = Math.Abs(_maximum.X - _minimum.X)/35f;
				_glInstance.CullFace(OpenGL.GL_BACK);
				_glInstance.Enable(OpenGL.GL_CULL_FACE);
				_glInstance.Color(colorLine.R, colorLine.G, colorLine.B);
				var text = _yAchseString[0] + " " + (parentValue?.UnitAxis[0] ?? string.Empty);
				_glInstance.PushMatrix();
				_glInstance.Translate(point1 - offset, (double)_minimum.Y, (double)_maximum.Z);
				// Cancels the data scale so the text is not stretched by the axis normalization.
				_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
				_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
				_glInstance.Translate(0f, 0f, 0.5f);
				_glInstance.Rotate(90f, 270f, 0f);
				_glInstance.DrawText3D("Arial", 0, 0, 0, text);
				_glInstance.PopMatrix();
				_glInstance.PushMatrix();
				_glInstance.Translate(point1 + offset, (double)_minimum.Y, (double)_maximum.Z);
				_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
				_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
				_glInstance.Translate(0f, 0f, 0.5f);
				_glInstance.Rotate(90f, 90f, 0f);
				_glInstance.DrawText3D("Arial", 0, 0, 0, text);
				_glInstance.PopMatrix();
				_glInstance.Disable(OpenGL.GL_CULL_FACE);
			}
			if (!double.IsNaN(point2) && point2 >= _minimum.Y && point2 <= _maximum.Y)
			{
				_glInstance.Color(MarkerColor.R, MarkerColor.R, MarkerColor.B, MarkerColor.A);
				_glInstance.Begin(BeginMode.Quads);
				_glInstance.Vertex(_xAchse[0], point2, (double)_maximum.Z);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], point2, (double)_maximum.Z);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], point2, (double)_minimum.Z);
				_glInstance.Vertex(_xAchse[0], point2, (double)_minimum.Z);
				_glInstance.End();
				var offset = Math.Abs(_maximum.Y - _minimum.Y)/35f;
				_glInstance.CullFace(OpenGL.GL_BACK);
				_glInstance.Enable(OpenGL.GL_CULL_FACE);
				_glInstance.Color(colorLine.R, colorLine.G, colorLine.B);
				var text = _yAchseString[1] + " " + (parentValue?.UnitAxis[1] ?? string.Empty);
				_glInstance.PushMatrix();
				_glInstance.Translate((double)_minimum.X, point2 - offset, (double)_maximum.Z);
				_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
				_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
				_glInstance.Translate(0f, 0f, 0.5f);
				_glInstance.Rotate(90f, 0f, 0f);
				_glInstance.DrawText3D("Arial", 0, 0, 0, text);
				_glInstance.PopMatrix();
				_glInstance.PushMatrix();
				_glInstance.Translate((double)_minimum.X, point2 + offset, (double)_maximum.Z);
				_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
				_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
				_glInstance.Translate(0f, 0f, 0.5f);
				_glInstance.Rotate(90f, 180f, 0f);
				_glInstance.DrawText3D("Arial", 0, 0, 0, text);
				_glInstance.PopMatrix();
				_glInstance.Disable(OpenGL.GL_CULL_FACE);
			}
		}

		/// <summary>
		/// Draws the surface as one quad strip per pair of adjacent Y rows, walking along X, with
		/// each vertex coloured by its value. A 3 by 2 grid yields one strip of 6 vertices, that is
		/// 2 quads; value blocks and curves, with Y {0, 1}, yield one ribbon. Filled mode uses the
		/// _3DBlending alpha.
		/// </summary>
		private void DrawHexGrid(int zOffSet)
		{
			_glInstance.PolygonMode(FaceMode.FrontAndBack,
				welsaLix.Emulator.Properties.Settings.Default._3DWireFrame ? PolygonMode.Lines : PolygonMode.Filled);
			var blended = !welsaLix.Emulator.Properties.Settings.Default._3DWireFrame;
			var lengthX = Math.Min(_xAchse.Length, _zAchse.GetLength(0));
			var lengthY = Math.Min(_yAchse.Length, _zAchse.GetLength(1));
			for (var i2 = 1; i2 < lengthY; i2++)
			{
				var x = _xAchse[0];
				var value2 = _yAchse[i2];
				_glInstance.Begin(BeginMode.QuadStrip);
				SetColorFromZ(blended, 0, i2 - 1, zOffSet);
				_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[0, i2 - 1, zOffSet]);
				SetColorFromZ(blended, 0, i2, zOffSet);
				_glInstance.Vertex(x, value2, _zAchse[0, i2, zOffSet]);
				for (var i = 1; i < lengthX; i++)
				{
					x = _xAchse[i];
					SetColorFromZ(blended, i, i2 - 1, zOffSet);
					_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[i, i2 - 1, zOffSet]);
					SetColorFromZ(blended, i, i2, zOffSet);
					_glInstance.Vertex(x, value2, _zAchse[i, i2, zOffSet]);
				}
				_glInstance.End();
			}
			// With support points on, the grid is drawn again as lines slightly above the surface
			// with front faces culled and slightly below with back faces culled, so which copy
			// shows depends on the side being viewed.
			if (!welsaLix.Emulator.Properties.Settings.Default._3DWireFrame)
			{
				if (welsaLix.Emulator.Properties.Settings.Default._3DShowSupportPoint)
				{
					_glInstance.PolygonMode(FaceMode.FrontAndBack, PolygonMode.Lines);
					_glInstance.Color(PointColor.R, PointColor.G, PointColor.B);
					_glInstance.CullFace(OpenGL.GL_FRONT);
					_glInstance.Enable(OpenGL.GL_CULL_FACE);
					// A Z offset of a two-hundredth of the span; not to be confused with the
					// zOffSet parameter, which is the layer index.
					var zOffset = Math.Abs(_maximum.Z - _minimum.Z)/200d;
					for (var i2 = 1; i2 < lengthY; i2++)
					{
						var x = _xAchse[0];
						var value2 = _yAchse[i2];

						_glInstance.Begin(BeginMode.QuadStrip);
						_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[0, i2 - 1, zOffSet] + zOffset);
						_glInstance.Vertex(x, value2, _zAchse[0, i2, zOffSet] + zOffset);
						for (var i = 1; i < lengthX; i++)
						{
							x = _xAchse[i];
							_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[i, i2 - 1, zOffSet] + zOffset);
							_glInstance.Vertex(x, value2, _zAchse[i, i2, zOffSet] + zOffset);
						}
						_glInstance.End();
					}
					_glInstance.CullFace(OpenGL.GL_BACK);
					for (var i2 = 1; i2 < lengthY; i2++)
					{
						var x = _xAchse[0];
						var value2 = _yAchse[i2];

						_glInstance.Begin(BeginMode.QuadStrip);
						_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[0, i2 - 1, zOffSet] - zOffset);
						_glInstance.Vertex(x, value2, _zAchse[0, i2, zOffSet] - zOffset);
						for (var i = 1; i < lengthX; i++)
						{
							x = _xAchse[i];
							_glInstance.Vertex(x, _yAchse[i2 - 1], _zAchse[i, i2 - 1, zOffSet] - zOffset);
							_glInstance.Vertex(x, value2, _zAchse[i, i2, zOffSet] - zOffset);
						}
						_glInstance.End();
					}

					_glInstance.Disable(OpenGL.GL_CULL_FACE);
				}
			}
		}

		/// <summary>
		/// Places one sphere from the shared list at a data point, scaled by _pointScale so it is
		/// not stretched by the axis scale; nothing is drawn without a sphere list.
		/// </summary>
		private void Draw3DPoint(double xValue, double yValue, double zValue)
		{
			_glInstance.PolygonMode(FaceMode.FrontAndBack,
				welsaLix.Emulator.Properties.Settings.Default._3DWireFrame ? PolygonMode.Lines : PolygonMode.Filled);
			_glInstance.PushMatrix();
			_glInstance.Translate(xValue, yValue, zValue);
			_glInstance.Scale(_pointScale.X, _pointScale.Y, _pointScale.Z);
			_sphereList?.Draw();
			_glInstance.PopMatrix();
		}

		/// <summary>
		/// Draws line grids on the floor at minimum Z, on the wall at the X end chosen by
		/// yAchseFront and on the wall at the Y end chosen by xAchseLeft; both walls are split into
		/// 10 equal Z steps.
		/// </summary>
		private void DrawMesh(bool yAchseFront, bool xAchseLeft)
		{
			_glInstance.PolygonMode(FaceMode.FrontAndBack, PolygonMode.Lines);
			var gridColor = GridColors[welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? 1 : 0];
			_glInstance.Color(gridColor.R, gridColor.G, gridColor.B);
			double x;
			for (var i2 = 1; i2 < _yAchse.Length; i2++)
			{
				x = _xAchse[0];
				var value2 = _yAchse[i2];
				_glInstance.Begin(BeginMode.QuadStrip);
				_glInstance.Vertex(x, _yAchse[i2 - 1], (double)_minimum.Z);
				_glInstance.Vertex(x, value2, (double)_minimum.Z);
				for (var i = 1; i < _xAchse.Length; i++)
				{
					x = _xAchse[i];
					_glInstance.Vertex(x, _yAchse[i2 - 1], (double)_minimum.Z);
					_glInstance.Vertex(x, value2, (double)_minimum.Z);
				}
				_glInstance.End();
			}
			var steps = 10;
			var zStep = _size.Z/steps;
			if (_xAchse.Length != 0)
			{
				x = yAchseFront ? _xAchse[_xAchse.Length - 1] : _xAchse[0];
				for (var i2 = 1; i2 < _yAchse.Length; i2++)
				{
					var z = _minimum.Z;
					var value2 = _yAchse[i2];
					_glInstance.Begin(BeginMode.QuadStrip);
					_glInstance.Vertex(x, _yAchse[i2 - 1], (double)z);
					_glInstance.Vertex(x, value2, (double)z);
					for (var k = 0; k < steps; k++)
					{
						z += zStep;
						_glInstance.Vertex(x, _yAchse[i2 - 1], (double)z);
						_glInstance.Vertex(x, value2, (double)z);
					}
					_glInstance.End();
				}
			}
			if (_yAchse.Length != 0)
			{
				var z = _minimum.Z;
				var y = xAchseLeft ? _yAchse[_yAchse.Length - 1] : _yAchse[0];
				for (var k = 0; k < steps; k++)
				{
					x = _xAchse[0];
					_glInstance.Begin(BeginMode.QuadStrip);
					_glInstance.Vertex(x, y, (double)z);
					_glInstance.Vertex(x, y, (double)(z + zStep));
					for (var i = 1; i < _xAchse.Length; i++)
					{
						x = _xAchse[i];
						_glInstance.Vertex(x, y, (double)z);
						_glInstance.Vertex(x, y, (double)(z + zStep));
					}
					_glInstance.End();
					z += zStep;
				}
			}
		}

		/// <summary>
		/// Draws translucent planes over the full X/Y extent: orange ones at the extended lower and
		/// upper limits only when they differ from the normal limits, and yellow ones at the normal
		/// limits always. Lower planes sit a thirty-fifth of the Z span below their limit and upper
		/// planes the same amount above, and each plane is labelled by DrawHardware.
		/// </summary>
		private void DrawOverLimit(ICharValue parentValue)
		{
			double limit;
			var offset = Math.Abs(_maximum.Z - _minimum.Z)/35d;
			_glInstance.PolygonMode(FaceMode.FrontAndBack, PolygonMode.Filled);
			var limitColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground
				? Colors.Orange.FromArgb(50)
				: Colors.Orange.FromArgb(50);

			if (((A2LCONVERSION_REF)parentValue.Characteristic).LowerLimit !=
			    parentValue.Characteristic.LowerLimitEx)
			{
				limit = parentValue.Characteristic.LowerLimitEx;
				_glInstance.Color(limitColor.R, limitColor.G, limitColor.B, limitColor.A);
				_glInstance.Begin(BeginMode.Quads);
				_glInstance.Vertex(_xAchse[0], _yAchse[0], limit - offset);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[0], limit - offset);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[_yAchse.Length - 1], limit - offset);
				_glInstance.Vertex(_xAchse[0], _yAchse[_yAchse.Length - 1], limit - offset);
				_glInstance.End();
				DrawHardware(parentValue, limit);
			}

			if (((A2LCONVERSION_REF)parentValue.Characteristic).UpperLimit !=
			    parentValue.Characteristic.UpperLimitEx)
			{
				limit = parentValue.Characteristic.UpperLimitEx;
				_glInstance.Color(limitColor.R, limitColor.G, limitColor.B, limitColor.A);
				_glInstance.Begin(BeginMode.Quads);
				_glInstance.Vertex(_xAchse[0], _yAchse[0], limit + offset);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[0], limit + offset);
				_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[_yAchse.Length - 1], limit + offset);
				_glInstance.Vertex(_xAchse[0], _yAchse[_yAchse.Length - 1], limit + offset);
				_glInstance.End();
				DrawHardware(parentValue, limit);
			}

			limitColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground ? Colors.Yellow.FromArgb(50) : Colors.Yellow.FromArgb(50);

			limit = ((A2LCONVERSION_REF)parentValue.Characteristic).LowerLimit;
			_glInstance.Color(limitColor.R, limitColor.G, limitColor.B, limitColor.A);
			_glInstance.Begin(BeginMode.Quads);
			_glInstance.Vertex(_xAchse[0], _yAchse[0], limit - offset);
			_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[0], limit - offset);
			_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[_yAchse.Length - 1], limit - offset);
			_glInstance.Vertex(_xAchse[0], _yAchse[_yAchse.Length - 1], limit - offset);
			_glInstance.End();
			DrawHardware(parentValue, limit);

			limit = ((A2LCONVERSION_REF)parentValue.Characteristic).UpperLimit;
			_glInstance.Color(limitColor.R, limitColor.G, limitColor.B, limitColor.A);
			_glInstance.Begin(BeginMode.Quads);
			_glInstance.Vertex(_xAchse[0], _yAchse[0], limit + offset);
			_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[0], limit + offset);
			_glInstance.Vertex(_xAchse[_xAchse.Length - 1], _yAchse[_yAchse.Length - 1], limit + offset);
			_glInstance.Vertex(_xAchse[0], _yAchse[_yAchse.Length - 1], limit + offset);
			_glInstance.End();
			DrawHardware(parentValue, limit);
		}

		/// <summary>
		/// Writes "[value] unit" at the minimum X/Y corner, once just above the given height and
		/// once, flipped 180 degrees about X, just below it; back-face culling lets only the copy
		/// facing the viewer show. The value is formatted in invariant culture.
		/// </summary>
		private void DrawHardware(ICharValue parentValue, double zValue)
		{
			_glInstance.CullFace(OpenGL.GL_BACK);
			_glInstance.Enable(OpenGL.GL_CULL_FACE);
			var hardwareColor = welsaLix.Emulator.Properties.Settings.Default._3DDarkBackground
				? Colors.White
				: Colors.Black;
			_glInstance.Color(hardwareColor.R, hardwareColor.G, hardwareColor.B);
			var unit = parentValue?.Unit ?? string.Empty;
			var offsetX = _minimum.X;
			var offsetY = _minimum.Y;
			var offset = Math.Abs(_maximum.Z - _minimum.Z)/35f;
			var lineMutiplier = 0.01f*_zDistance;
			_glInstance.PushMatrix();
			_glInstance.Translate((double)offsetX, (double)offsetY, zValue + offset);
			_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
			_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
			_glInstance.Translate(0f, 0f, 0f);
			_glInstance.Rotate(0f, 0f, 0f);
			var str = string.Format(CultureInfo.InvariantCulture, "[{0}] {1}", zValue, unit);
			_glInstance.DrawText3D("Arial", 0, 0, 0, str);
			_glInstance.PopMatrix();
			_glInstance.PushMatrix();
			_glInstance.Translate((double)offsetX, (double)offsetY, zValue - offset);
			_glInstance.Scale(1/_scale.X, 1/_scale.Y, 1/_scale.Z);
			_glInstance.Scale(lineMutiplier, lineMutiplier, lineMutiplier);
			_glInstance.Translate(0f, 0f, 0f);
			_glInstance.Rotate(180f, 0f, 0f);
			_glInstance.DrawText3D("Arial", 0, 0, 0, str);
			_glInstance.PopMatrix();
			_glInstance.Disable(OpenGL.GL_CULL_FACE);
		}

		#endregion Methods

		#region HelperMethods

		/// <summary>
		/// Spreads the palette evenly over the Z range and mixes the two neighbouring entries. With
		/// 6 colours and Z 0..100 the step is 20, so 50 gives index 2 and alpha 0.5, an even mix of
		/// entries 2 and 3; exactly 100 gives index 5 and returns the last colour. Values below the
		/// range, or a zero span, give the first colour and values above give the last.
		/// </summary>
		internal Color GetColorForValue(double zAxisValue)
		{
			double sizeZ = _maximum.Z - _minimum.Z;
			if (sizeZ == 0 || zAxisValue < _minimum.Z)
			{
				return _predefinedColors[0];
			}
			if (zAxisValue > _maximum.Z)
			{
				return _predefinedColors[_predefinedColors.Length - 1];
			}
			var zStep = sizeZ/(_predefinedColors.Length - 1);
			var absZValue = (zAxisValue - _minimum.Z)/zStep;
			var idxMin = (int)absZValue;
			if (idxMin == _predefinedColors.Length - 1)
			{
				return _predefinedColors[idxMin];
			}
			var alpha = (float)((zAxisValue - (_minimum.Z + idxMin*zStep))/zStep);
			return MixColors(_predefinedColors[idxMin],
				_predefinedColors[idxMin + 1], alpha);
		}

		/// <summary>
		/// With blending, the _3DBlending setting is passed as the alpha component; otherwise the
		/// colour is set without alpha.
		/// </summary>
		internal void SetColor(double zAxisValue, bool blended = false)
		{
			var color = GetColorForValue(zAxisValue);
			if (blended)
			{
				_glInstance.Color(color.R, color.G, color.B,
					welsaLix.Emulator.Properties.Settings.Default._3DBlending);
				return;
			}
			_glInstance.Color(color.R, color.G, color.B);
		}

		/// <summary>
		/// Same as SetColor, for the value stored at one cell of _zAchse.
		/// </summary>
		private void SetColorFromZ(bool blended, int x, int y, int z)
		{
			var pointColor = GetColorForValue(_zAchse[x, y, z]);
			if (blended)
			{
				_glInstance.Color(pointColor.R, pointColor.G, pointColor.B, welsaLix.Emulator.Properties.Settings.Default._3DBlending);
				return;
			}
			_glInstance.Color(pointColor.R, pointColor.G, pointColor.B);
		}

		/// <summary>
		/// False whenever there is no selection.
		/// </summary>
		private bool HasZSelected(int x, int y)
		{
			return _zSelected != null && _zSelected[x, y];
		}

		/// <summary>
		/// True when any cell in X column x is selected; drives X label highlighting.
		/// </summary>
		private bool HsaZSelected(int x)
		{
			if (_zSelected == null)
			{
				return false;
			}
			for (var i = _zSelected.GetLength(1) - 1; i >= 0; i--)
			{
				if (_zSelected[x, i])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The argument is a Y index: true when any cell in that Y row is selected.
		/// </summary>
		private bool HsaYZSelected(int x)
		{
			if (_zSelected == null)
			{
				return false;
			}
			for (var i = _zSelected.GetLength(0) - 1; i >= 0; i--)
			{
				if (_zSelected[i, x])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the selection mask from data grid cells and always redraws in the finally
		/// block. An empty list clears the selection. Value blocks and curves mark both Y rows of
		/// the chosen column, because their data is duplicated across Y 0 and 1; any exception, for
		/// example a cell outside the axis lengths, discards the whole selection.
		/// </summary>
		internal void SelectCells(IList<DataGridCellInfo> keyBarsSelected)
		{
			try
			{
				if (keyBarsSelected.Count == 0)
				{
					_zSelected = null;
					return;
				}
				try
				{
					var val = _parentValue.Value.Value;
					_zSelected = new bool[_xAchse.Length, _yAchse.Length];

					foreach (var item in keyBarsSelected)
					{
						int x, y;
						// The grid column becomes the X index and the row the Y index.
						item.GetColRow(out x, out y);

						switch (val.CharType)
						{
							case CHAR_TYPE.VAL_BLK:
							case CHAR_TYPE.CURVE:
								_zSelected[x, 0] = _zSelected[x, 1] = true;
								break;

							default:
								_zSelected[x, y] = true;
								break;
						}
					}
				}
				catch
				{
					_zSelected = null;
				}
			}
			finally
			{
				Render();
			}
		}

		#endregion HelperMethods
	}
}
