/*
 * Draws a polyline stroke in three layers from one StreamGeometry: a wide faint shadow, a border
 * and the main line. A small cursor element is placed just past the stroke's end. Points are
 * collected with Add and only reach the geometry when Update is called. Progress chooses how many
 * points are drawn and how opaque the cursor is. Pen thicknesses come from LineWidth, BorderWidth
 * and a fixed shadow width, and pen colors from MainColor.
 */
#region

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

#endregion

namespace DortaRa.WGApp.Views
{
    /// <summary>
    ///     Interaction logic for PathView.xaml
    /// </summary>
    public partial class PathView
    {
        /// <summary>
        /// Changing the border width recomputes all three pen thicknesses.
        /// </summary>
        public static readonly DependencyProperty BorderWidthProperty = DependencyProperty.Register(
            nameof(BorderWidth), typeof(double), typeof(PathView),
            new FrameworkPropertyMetadata(BorderWidthChanged));
        /// <summary>
        /// Bound in the constructor to the cursor's translation and its brush opacity.
        /// </summary>
        private UnsafeUnboxDpSetter<double> _cursor_MoveX;
        private UnsafeUnboxDpSetter<double> _cursor_MoveY;
        private UnsafeUnboxDpSetter<double> _cursor_Opacity;
        private UnsafeUnboxDpSetter<Point> _pathFig_StartPoint;
        /// <summary>
        /// Last computed cursor offset. It is kept unchanged when the stroke has fewer than two
        /// drawn points, and the cursor is only hidden.
        /// </summary>
        private Point _cursorPos;
        
        private static void BorderWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => 
            ((PathView)d).updatePenSize();

        public double BorderWidth
        {
            set => SetValue(BorderWidthProperty, value);
            get => (double)GetValue(BorderWidthProperty);
        }

        public Color MainColor
        {
            get => ((SolidColorBrush)_pen.Brush).Color;
            set
            {
                ((SolidColorBrush)_pen.Brush).Color = value;
                // Border and shadow keep their own RGB and take their alpha from the main color.
                // For alpha 255, the border gets 191 and the shadow 19.
                var bd = (SolidColorBrush)_borderPen.Brush; var c = bd.Color; c.A = (byte)(value.A * 0.75); bd.Color = c;
                var sd = (SolidColorBrush)_shadowPen.Brush; var c2 = sd.Color; c2.A = (byte)(value.A * 0.075); sd.Color = c2;
            }
        }

        public Pen BorderPen => _borderPen;

        public Pen ShadowPen => _shadowPen;

        
        public double LineWidth
        {
            get => _lineWidth;
            set
            {
                // Changes under 0.1 are ignored, so the pens are not recomputed.
                if( Math.Abs(value - _lineWidth) < 0.1 ) return;
                _lineWidth = value;
                updatePenSize();
            }
        }

        /// <summary>
        /// Each layer extends the one inside it on both sides. For example, line width 2, border 1
        /// and shadow 1 give thicknesses 2, 4 and 6.
        /// </summary>
        private void updatePenSize()
        {
            var w1 = _lineWidth;
            var w2 = w1 + this.BorderWidth * 2.0;
            var w3 = w2 + _shadowWidth * 2.0;
                
            _pen.Thickness = w1;
            _borderPen.Thickness = w2;
            _shadowPen.Thickness = w3;
        }


        public void Clear()
        {
            // Clears the geometry too, so the next render draws nothing even before Update.
            Points.Clear();
            _pts.Clear();
            _geo.Clear();
        }

        public void Add(double x, double y)
        {
            // A point closer than 1 unit to the previous one is dropped.
            if(Points.Count > 0 && Points[^1].ToVec2().DistanceSquared(x, y) < 1) return;
            Points.Add(new Point(x,y));
            // Emptying the cache forces the next update to rebuild the geometry whenever at least
            // one point is to be drawn.
            _pts.Clear();
        }

        public void Update() => update();

        private List<Point> Points { get; } = new List<Point>(128);
        private bool _dirty = true;
        private StreamGeometry _geo = new StreamGeometry();
        private List<Point> _pts = new List<Point>(64);
        private Pen _pen = 
            new Pen(new SolidColorBrush(Color.FromArgb(255, 90, 190, 200)), 1) 
            { EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        private Pen _borderPen = 
            new Pen(new SolidColorBrush(Colors.White), 1) 
            { EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        private Pen _shadowPen = 
            new Pen(new SolidColorBrush(Color.FromArgb(17, 0,0,0)), 1) 
            { EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        private double _lineWidth = 1;
        private double _shadowWidth = 1;
        private readonly TranslateTransform _cursorMove = new TranslateTransform(0, 0);
        private double _progress = 1;
        
        public PathView()
        {
            InitializeComponent();
            
            cursor.RenderTransform = _cursorMove;
            _cursor_MoveX = new(_cursorMove, TranslateTransform.XProperty);
            _cursor_MoveY = new(_cursorMove, TranslateTransform.YProperty);

            _cursor_Opacity = new(cursorBrush, Brush.OpacityProperty);

            this.LineWidth = 2;

            update();
        }

        /// <summary>
        /// Clamped to 0..1, and changes under 0.001 are ignored. The value only affects drawing on
        /// the next Update.
        /// </summary>
        public double Progress
        {
            get => _progress;
            set
            {
                value = Math.Clamp(value, 0, 1);
                if (Math.Abs(_progress - value) < 0.001) return;
                _progress = value;
            }
        }
        

        void update()
        {
            _dirty = false;

            // Draws only a prefix of the points, e.g. 10 points at progress 0.5 give 5.
            int n = (int)(Points.Count * _progress);
            // The geometry is rebuilt only when that count changes. Fewer than two points leave it
            // empty.
            if(_pts.Count != n)
            {
                _geo.Clear();
                _pts.Clear();
                for(int i = 0; i < n; ++i)
                    _pts.Add(Points[i]);
                if(n > 1)
                {
                    var ctx = _geo.Open();
                    ctx.BeginFigure(_pts[0], isFilled: false, isClosed: false);
                    // PolyLineTo also receives the first point, which is the figure's start, so
                    // the first segment has zero length.
                    ctx.PolyLineTo(_pts, true, false);
                    ctx.Close();
                }
            }

            if( n > 1)
            {
                var p0 = _pts[^1];
                // Extends the last segment 4 units past its end. The cursor fades out as progress
                // approaches 1.
                var dir = (p0 - _pts[n - 2]);
                dir.Normalize();
                dir *= 4;
                
                _cursor_Opacity.Set(1 - _progress);
                
                _cursorPos = new Point(p0.X + dir.X - 2, p0.Y + dir.Y - 2);
            }
            else
            {
                _cursor_Opacity.Set( 0 );
            }
            
            _cursor_MoveX.Set(_cursorPos.X);
            _cursor_MoveY.Set(_cursorPos.Y);
        }

        /// <summary>
        /// The shadow is drawn first and the main line last, so each narrower layer paints over the
        /// wider ones.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawGeometry(null, _shadowPen, _geo);
            dc.DrawGeometry(null, _borderPen, _geo);
            dc.DrawGeometry(null, _pen, _geo);
        }

        /// <summary>
        /// Returning null means the drawn stroke does not count as a hit on this element.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            return null;
        }
    }
}
