/*
 * Builds a gesture path from corner hits, modifier keys and pointer movement, and reports it to
 * the registered completion checks. Each Add method appends to or extends the item list. Every
 * item comes from one of three pools, and Reset and RemoveLast return items to their pool.
 * lastPoint is the anchor that the next movement is measured from. Validate runs the combined
 * completion-check delegate over the current items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using DortaRa.CGMath;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace Recognition
{
	class StrokeRecognizer
	{
		private Vec2? lastPoint;

		private Func<GesturePath, bool> completionCheck;

		private bool locked;

		public void AddCompletionCheck(Func<GesturePath, bool> value)
		{
			// A lock-free add: the combined delegate is stored only if the field still holds the
			// value it was built from, otherwise the loop retries with the newer value.
			var current = completionCheck; Func<GesturePath, bool> expected; do { expected = current; var combined = (Func<GesturePath, bool>)Delegate.Combine(expected, value); current = System.Threading.Interlocked.CompareExchange(ref completionCheck, combined, expected); } while ((object)current != (object)expected);
		}

		public void RemoveCompletionCheck(Func<GesturePath, bool> value)
		{
			var current = completionCheck; Func<GesturePath, bool> expected; do { expected = current; var combined = (Func<GesturePath, bool>)Delegate.Remove(expected, value); current = System.Threading.Interlocked.CompareExchange(ref completionCheck, combined, expected); } while ((object)current != (object)expected);
		}

		private GesturePath items = new GesturePath();
		public int MaxSpan = 1024;
   		public int MaxItems = 8;
   		private int tolerance = 30;
   		private ObjectPool<EdgeCornerTarget> cornerPool = new ObjectPool<EdgeCornerTarget>(()=>new EdgeCornerTarget(default(RectEdgeCorner)));
		private ObjectPool<PointsSegment> segmentPool = new ObjectPool<PointsSegment>(()=>new PointsSegment(512));
		private ObjectPool<ModifierTrigger> keyPool = new ObjectPool<ModifierTrigger>(()=>new ModifierTrigger(default(TypedId)));

		public int GetTolerance() { return tolerance; }
		public void SetTolerance(int value) { tolerance = value; }
		/// <summary>
		/// With the default tolerance of 30 this gives (int)37.5 = 37.
		/// </summary>
		public int LargeTolerance() => (int)(GetTolerance()*1.25);
		public int DefaultTolerance() => GetTolerance();

		public GesturePath GetItems() { return items; }
		public int ItemCount() => items.Count;
		public GestureStroke Head => GetItems().First();
		public GestureStroke Tail => GetItems().Last();
		public bool GetLocked() { return locked; }
		public void SetLocked(bool value) { locked = value; }

		/// <summary>
		/// Returns false when no check is registered; with several checks only the last one's
		/// result is returned.
		/// </summary>
		public bool Validate() { return completionCheck?.Invoke(GetItems()) ?? false; }

		public StrokeRecognizer() { 
			cornerPool.Fill(2);
			segmentPool.Fill(2);
			keyPool.Fill(4);
		}

		public void Reset (bool notify=false)
		{
			lastPoint = null;
			SetLocked(false);
			// Items go back to their pools before the list is cleared, so later Add calls can
			// reuse them.
			foreach (var e in items) Recycle(e);
			items.Clear();
			if (notify) Validate();
		}

		public void AddCorner(RectEdgeCorner edgeCorner, Vec2 position, bool notify = false)
		{
			if (items.Count >= MaxItems) return;

			// A corner always starts a fresh path: any existing items are recycled first and the
			// corner becomes the only item.
			if (items.Count > 0) Reset();
			lastPoint = position;
			var corner = cornerPool.Get();
			corner.EdgeCorner = edgeCorner;
			items.Add(corner);
			if(notify) Validate();
		}

		public void AddKey(TypedId keyData, Vec2 position, bool notify=false)
		{
        	var seq = items;
			if (seq.Count >= MaxItems) return;
			lastPoint = position;
			ModifierTrigger key;
			// With more than one item and a trailing key that eats later keys, that key is
			// overwritten in place rather than a new one being appended.
			if(seq.Count > 1 && seq[seq.Count - 1] is ModifierTrigger lastKey && lastKey.EatsLaterKeys)
				lastKey.Key = keyData;
			else
			{
				key = keyPool.Get();
				key.Key = keyData;
				key.EatsLaterKeys = false;
				seq.Add(key);
			}
			if (notify) Validate();
		}

		public void AddPoint(Vec2 point, bool notify=false)
			=> AddPointOnEdge(point, null, notify);

    	public void AddPointOnEdge(Vec2 point, RectEdge? edge, bool notify=false)
    	{
    		if (GetLocked()) return;
    		if (items.Count >= MaxItems) return;
    		var last = items.Last() as PointsSegment;
    		// A segment holding more than MaxSpan points takes no more points.
    		if(last != null && last.Count() > MaxSpan) return; // too long

    		var lastKey = items.Last() as ModifierTrigger;
    		if(lastKey != null && lastKey.EatsLaterKeys) return;

    		// The first point after a reset, RemoveLast or a key only seeds the anchor and adds
    		// nothing.
    		if(lastPoint == null)
    		{
    			lastPoint = point;
    			return;
    		}

    		// Movement right after a key must be larger; on an edge the plain tolerance always
    		// applies.
    		var minDist = Tail is ModifierTrigger ? LargeTolerance() : GetTolerance();

			var delta = point - lastPoint.Value;

    		// if not beyond mindist, return
    		if (delta.LengthSquared() < (edge == null ? minDist * minDist : DefaultTolerance() * DefaultTolerance()) ) return;

    		var start = lastPoint.Value;
			// The anchor moves before the edge test, so a move rejected below still becomes the
			// new anchor.
			lastPoint = point;

	    	var lastSeg = items.Last() as PointsSegment;
	    	var dir = delta.ClosestAxis4();

    		// On a left or right edge only up or down moves count, and on a top or bottom edge
    		// only left or right moves.
    		if(edge is RectEdge onEdge &&
    			(
    				(onEdge == RectEdge.Left || onEdge == RectEdge.Right) && dir != AxisDir.Up && dir != AxisDir.Down
    				||
    				(onEdge == RectEdge.Top || onEdge == RectEdge.Bottom) && dir != AxisDir.Left && dir != AxisDir.Right
    			))
    		{
    			return;
    		}

    		if (lastSeg == null)
    		{
    			var seg = segmentPool.Get();
    			// Pooled segments may still hold old points, so they are cleared before reuse.
    			seg.Clear();
    			seg.Append(start);
    			seg.Append(point);
    			items.Add(seg);
    		}
    		else
    		{
    			lastSeg.Append(point);
    		}

    		if (notify) Validate();
    	}

		void Recycle(GestureStroke item)
		{
			EdgeCornerTarget corner;
			if((corner = item as EdgeCornerTarget) != null)
			{
				cornerPool.Return(corner);
			}
			else if(item is PointsSegment seg)
			{
				segmentPool.Return(seg);
			}
			else if(item is ModifierTrigger key)
			{
				keyPool.Return(key);
			}
			else
			{
				// Any item that none of the three pools can take is rejected.
				throw new ArgumentException();
			}
		}

   		public void RemoveLast (bool notify = false)
   		{
   			// Clearing the anchor makes the next point seed a new start rather than join the
   			// removed item.
   			lastPoint = null;
   			if(items.Count > 0)
   			{
   				Recycle(items.Pop());
	   			if (notify) Validate();
   			}
   		}
   	}
}
