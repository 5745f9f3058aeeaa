/*
 * Records a gesture stroke as a polyline whose nearly collinear segments merge as points arrive,
 * plus a per-vertex polar form: the cumulative length to each vertex and the direction of the
 * segment leaving it. Append keeps both in step, GetPolar lazily rescales the lengths to fractions
 * of the total, and Distance hands two polar forms to PolylineUtil.StrokeDistance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DortaRa.CGMath;
using DortaRa.StdEx;
using DortaRa.RxEx;

namespace App {
    [SerializationTypeId("Stroke")]
    class PointsSegment : GestureStroke {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        [NonSerialized] private List<Vec2> _points;
        /// <summary>
        /// Direction of the current run as Atan2 over π, so in -1..1. It changes only when a vertex
        /// is added, so slow curvature builds up until it passes the threshold.
        /// </summary>
        private double _curAngle = 0;
        [NonSerialized] [Obsolete("only for migrating. since 2.2.0")] public AxisDir _direction;

        /// <summary>
        /// Flat rounded x,y pairs. The setter creates the list because _points is not serialized,
        /// then rebuilds through Append, so merging is reapplied: {0,0, 5,0, 10,0} ends with two
        /// points.
        /// </summary>
        public int[] P {
            get {
                var ret = new int[_points.Count * 2];
                for (int i = 0; i < _points.Count; i++) {
                    (ret[i * 2], ret[i * 2 + 1]) = _points[i].Rounded().CastToInt();
                }
                return ret;
            }
            set {
                if (_points is null) _points = new List<Vec2>(value.Length / 2);
                _points.Clear();
                for (int i = 0; i < value.Length; i += 2) Append((Vec2)((double)value[i], (double)value[i + 1]));
                GetPolar();
            }
        }

        [Obsolete("only for migrating; since 2.2.0")]
        public AxisDir Direction { set { _direction = value; } }

        /// <summary>
        /// Copies every list so that appending to the new stroke leaves this one unchanged.
        /// </summary>
        public override GestureStroke Next() => new PointsSegment(new List<Vec2>(_points)) {
            _curAngle = this._curAngle,
            _polarDirty = this._polarDirty,
            _polar = new List<Vec2>(_polar),
            _polarLens = new List<double>(_polarLens),
        };

        public PointsSegment(int capacity = 64) { _points = new List<Vec2>(capacity); }

        private PointsSegment(List<Vec2> points) { _points = points; }
        
        public IReadOnlyList<Vec2> GetPoints() => _points;

        private bool _polarDirty = true;
        private List<Vec2> _polar = new List<Vec2>(32);
        /// <summary>
        /// Raw cumulative length to each vertex. GetPolar recomputes every X from these, so
        /// rescaling never compounds.
        /// </summary>
        private List<double> _polarLens = new List<double>(32);

        public IReadOnlyList<Vec2> GetPolar() {
            if (_polarDirty) {
                _polarDirty = false;
                if (_polar.Count >= 2) {
                    // The total is the last cumulative length: lengths 0, 3, 5 give 0, 0.6, 1.
                    var maxLen = _polarLens[_polarLens.Count - 1];
                    for (var i = 0; i < _polar.Count; i++) {
                        var len = _polarLens[i];
                        (_, var an) = _polar[i];
                        _polar[i] = (len / maxLen, an);
                    } 
                }
            }

            return _polar;
        }

        public void Append(Vec2 pt) {
            static double getAngle(Vec2 v) => Math.Atan2(v.Y, v.X) / Math.PI;
            
            pt = pt.Rounded();
            
            _polarDirty = true;

            // initially add 2 points to give a direction
            if (_points.Count < 2) {
                _points.Add(pt);
                // At two points, entry 0 holds the first segment's direction at length 0. Entry 1,
                // the end, holds direction 0 at the segment length.
                if (_points.Count == 2) {
                    var ln = _points[1] - _points[0];
                    _polar.Add((0, getAngle(ln))); _polarLens.Add(0);
                    _polar.Add((0, 0)); _polarLens.Add(ln.Length());
                }
                return;
            }

            // _curAngle is set here, on the third point, because the first two skip the direction
            // check.
            if (_points.Count == 2) {
                var ln = _points[1] - _points[0];
                _curAngle = getAngle(ln);
            }

            var last = _points[_points.Count - 1];
            var cur = pt;
            var vec = cur - last;
            var angle = getAngle(vec);
            // A turn under 0.05 extends the run: the end point moves to pt, and the previous
            // vertex's direction and the end length are recomputed from that vertex's stored
            // length.
            if (Math.Abs(PolylineUtil.angleDiff(_curAngle, angle)) < 0.05f) {
                _points[_points.Count - 1] = pt;

                var curLn = pt - _points[_points.Count - 2];
                var lenSoFar = _polarLens[_polarLens.Count - 2];
                _polar[_polar.Count - 2] = (0, getAngle(curLn));
                _polar[_polar.Count - 1] = (0, 0);
                _polarLens[_polarLens.Count - 1] = lenSoFar + curLn.Length();
            }
            else {
                // A real turn: the old end vertex takes the new direction and keeps its length,
                // and a new end entry follows.
                _curAngle = angle;
                _points.Add(pt); 
                var lenSoFar = _polarLens[_polarLens.Count - 1];
                _polar[_polar.Count - 1] = (0, angle);
                _polarLens[_polarLens.Count - 1] = lenSoFar;
                
                _polar.Add((0, 0));
                _polarLens.Add(lenSoFar + vec.Length());
            }
        }

        public void Clear() {
            _points.Clear();
            _polar.Clear();
            _polarLens.Clear();
            _polarDirty = true;
        }

        public Vec2 Last() => _points[_points.Count - 1];
        public int Count() => _points.Count;

        public void Reverse() {
            // Re-appending the reversed copy recomputes merging and polar data for the opposite
            // direction.
            using var points = ListPool<Vec2>.Shared.RentCopy(this._points);
            points.Reverse();
            Clear();
            foreach (var p in points) {
                Append(p);
            }
            GetPolar();
        }

        // Match logic
        
        public override double Distance(GestureStroke step) {
            if (!(step is PointsSegment other)) return Double.PositiveInfinity;
            
            if (_points.Count < 2 || other._points.Count < 2 || other._points.Count > 128) return Double.PositiveInfinity;
            
            var gesture1 = (List<Vec2>)GetPolar();
            var gesture2 = (List<Vec2>)other.GetPolar();
            
            // Vertex counts that differ more than eightfold, such as 2 against 17, aren't
            // compared.
            if (gesture1.Count > gesture2.Count * 8 || gesture2.Count > gesture1.Count * 8) return Double.PositiveInfinity;
            
            using var b1 = SimpleArrayPool<Vec2>.Shared.UsingRent(Math.Max(gesture1.Count, 128));
            using var b2 = SimpleArrayPool<Vec2>.Shared.UsingRent(Math.Max(gesture2.Count, 128));
            
            gesture1.CopyTo(b1.Array);
            gesture2.CopyTo(b2.Array);
            return PolylineUtil.StrokeDistance(b1.Array, b2.Array, gesture1.Count, gesture2.Count);
        }

        /// <summary>
        /// A non-stroke obj becomes null, which Distance scores as infinite. Equality therefore
        /// needs the same instance or zero distance.
        /// </summary>
        public override bool Equals(object obj) => this == obj || Distance(obj as PointsSegment) == 0;
        public override string ToString() => "(...)";
    }
}
