/*
 * Converts positions between Vec2 and the drawing and Win32 point types, and defines the targets
 * that gestures are bound to: application targets keyed by a path string, plus built-in desktop
 * and taskbar targets. Three recognizers each subscribe to the same InputHook event stream and can
 * block events through the context passed by reference. ClickGesture turns a press, move and
 * release of a trigger key into press, move and release callbacks, and replays the original click
 * when no drag happened. ScreenEdgeWatcher reports screen corners and edges being entered, left
 * and swiped along, and WheelGesture turns wheel steps and filtered key presses into keys.
 * TargetResolver answers hit tests by matching a process path against PathTarget entries, or a
 * window against the desktop and taskbar targets.
 */
using App;
using NLog;
using PInvoke;
using Recognition;
using Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGCore;
using static PInvoke.User32;
using File = System.IO.File;
using Rectangle = System.Drawing.Rectangle;

namespace Recognition
{
    /// <summary>
    /// The double-to-int casts truncate toward zero, so 3.7 becomes 3 and -3.7 becomes -3.
    /// </summary>
    static class PositionConverter
	{

		public static POINT ToPoint( this Vec2 v) => new POINT { x = (int)v.X, y = (int)v.Y };

        public static System.Drawing.PointF ToPointF( this Vec2 v) => new System.Drawing.PointF((float)v.X, (float)v.Y);
        public static System.Drawing.Point ToDrawingPoint( this Vec2 v) => new System.Drawing.Point((int)v.X, (int)v.Y);
    }
}

namespace Recognition { 
	static class PointConversions
	{ 
		public static Vec2 ToVec2( this System.Drawing.Point p) => new Vec2(p.X, p.Y);
	}
}

namespace Automation { 
	[SerializationTypeId("WinAppTarget")]
	class PathTarget : AppTarget
	{ 
		public RxProp<string> Path { get; } = new RxProp<string>();
		/// <summary>
		/// Used only by FromPath. It stores the path as given and skips the package lookup that the
		/// public constructor performs.
		/// </summary>
		PathTarget(string path) => Path.Value = path;

		/// <summary>
		/// Deserialization constructor. It rewrites some relative paths before storing them.
		/// </summary>
		public PathTarget([Obfuscation(Exclude =  true)] Guid id, [Obfuscation(Exclude = true)] string name, [Obfuscation(Exclude = true)] RxList<GestureIntent> intents, [Obfuscation(Exclude = true)] RxList<TriggerDef> triggers, [Obfuscation(Exclude = true)] string path) : base(id, name, intents, triggers)
		{
            try
			{
				// The rewrite applies only to a relative path with a backslash, ending in the
				// Text197 suffix and without '!'. The part before the first backslash is used as a
				// package family name. The rest is compared with each application's StartPage, and
				// the first match appends Text577 and that application's display name.
				if (!System.IO.Path.IsPathRooted(path) && path.Contains('\\') &&
					path.EndsWith(StringTable.Text197(), StringComparison.OrdinalIgnoreCase) && !path.Contains('!'))
				{
					path.SplitAt(path.IndexOf('\\'), out var folder, out var name1);
					// From here on the path is only the folder part. If no application matches,
					// that is the value that gets stored.
					path = folder.ToString();
					var found = false;
                    foreach (var d in WindowUtilities.AppPackage.GetPackageFullNamesByFamily(path))
                    {
                        var appx = WindowUtilities.AppPackage.FromFullName(d);
						if (appx == null)
							continue;
						foreach (var app1 in appx.Applications)
						{
                            if (name1.SequenceEqual(app1.StartPage))
                            {
                                path += (StringTable.Text577()) + app1.AppDisplayName;
								found = true;
								break;
                            }
                        }
						if (found)
							break;
                    }
                }
			}
			catch (Exception)
			{
			}
            Path.Value = path;
		}
		
		/// <summary>
		/// Only another PathTarget is merged, and any other type is ignored. A null name on the
		/// other target leaves this name unchanged.
		/// </summary>
		public override void Attach( AppTarget other)
		{
			if (other is PathTarget y)
			{
				Path.Value = y.Path.Value;
				if (y.Name.Value != null)
					Name.Value = y.Name.Value;
			}
		}
		/// <summary>
		/// Builds a display title through fallbacks. A rooted path takes Text127. Otherwise the
		/// text after the last '-' is used, trimmed, so "Doc - Editor" gives "Editor". An empty
		/// result falls back to the file's description, then to the file name. Finally a trailing
		/// Text197 suffix is cut off.
		/// </summary>
		public static string GetTitle( string path,  string title)
		{
			if (System.IO.Path.IsPathRooted(path))
			{
				title = StringTable.Text127();
			}
			else
			if (title.SplitAtLastIndexOf('-', out _, out var rest) >= 0)
			{
				title = rest.Trim().ToString();
			}
			if (string.IsNullOrEmpty(title) && File.Exists(path))
			{
				title = FileVersionInfo.GetVersionInfo(path).FileDescription;
			}
			if (string.IsNullOrEmpty(title))
			{
				title = System.IO.Path.GetFileName(path)??StringTable.Text127();
			}
			if (title.EndsWith(StringTable.Text197(), StringComparison.OrdinalIgnoreCase))
			{
				title = title.Substring(0, title.Length-StringTable.Text197().Length);
			}
			return title;
		}
		
		public static PathTarget FromPath( string path,  string title = "")
		{
			title = PathTarget.GetTitle(path, title);
			return new PathTarget(path)
			{
				Name = { Value = title },
			};
		}
		
		/// <summary>
		/// Two PathTargets are equal when their paths are equal. The name is ignored.
		/// </summary>
		public override bool Equals(object? obj)
		{
			return obj is PathTarget o && o.Path.Value == Path.Value;
		}
	}
}

namespace DortaRa.WGApp
{
	/// <summary>
	/// A built-in target that TargetResolver matches when the queried window is the desktop.
	/// </summary>
	[SerializationTypeId("WinDesktopTarget")]
	class WinDesktopTarget : SpecialTarget
	{
		public override bool IsBuiltInTarget() => true;

		WinDesktopTarget()
		{
		}

		public WinDesktopTarget(Guid id, string name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id, name, intents, triggers)
		{
		}
		
		/// <summary>
		/// Create uses the private parameterless constructor. The four-argument constructor serves
		/// deserialization.
		/// </summary>
		public static WinDesktopTarget Create()
		{
			return new WinDesktopTarget();
		}
	}
	
	/// <summary>
	/// A built-in target that TargetResolver matches when the window has the taskbar class.
	/// </summary>
	[SerializationTypeId("WinTaskbarTarget")]
	class WinTaskbarTarget : SpecialTarget
	{
		public override bool IsBuiltInTarget() => true;

		WinTaskbarTarget()
		{
		}

		public WinTaskbarTarget(Guid id, string name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id, name, intents, triggers)
		{
		}
		
		public static WinTaskbarTarget Create()
		{
			return new WinTaskbarTarget();
		}
	}
}

namespace Automation { 
	/// <summary>
	/// A press of a trigger key starts a gesture if the Pressed handler agrees. Moves then raise
	/// Moved, and the anchor's release ends it in Reset.
	/// </summary>
	class ClickGesture : RecognizerBase
	{ 
		private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger( );
		private InputHook hook;
		/// <summary>
		/// MaxValue means no waiting window is open. Otherwise this holds the time from which a
		/// move beyond the point spacing ends the wait, or resets the gesture once the timeout has
		/// passed.
		/// </summary>
		DateTime wavingSince = DateTime.MaxValue;
		private InputEvent? pressEvent;
		private InputEvent? releaseEvent;

		private DateTime lastTriggerTime;
		/// <summary>
		/// The largest squared distance from the press point seen during the gesture. Reset uses it
		/// to tell a drag from a click.
		/// </summary>
		private double maxDistanceSq;
		private bool otherButtonPressed;
		/// <summary>
		/// The last point reported through Moved, so that Moved fires only after moving at least
		/// the point spacing.
		/// </summary>
		private POINT lastMovePoint;

		public ClickGesture(InputHook inputHook)
		{
			hook = inputHook;
			inputHook.Events += this.OnInput;
		}

		/// <summary>
		/// Each event is dispatched to the first handler whose kind matches it: move, wheel, press,
		/// then release.
		/// </summary>
		private void OnInput( object sender, ref HookContext ctx)
		{
			if (ctx.EventData.TryGetMove(out POINT result))
			{
				OnMove(ref ctx, result);
				return;
			}
			if (ctx.EventData.TryGetWheel(out (long, long) _))
			{
				OnWheel(ref ctx);
				return;
			}
			if (ctx.EventData.TryGetPress(out (long, bool) button))
			{
				OnPress(ref ctx, (TypedId)button);
				return;
			}
			if (ctx.EventData.TryGetRelease(out button))
			{
				OnRelease(ref ctx, (TypedId)button);
				return;
			}
		}
		
		/// <summary>
		/// Precondition: not already active, and pressEvent set, as OnPress does before calling. If
		/// no Pressed handler is attached, the gesture stays inactive.
		/// </summary>
		public override void ApplyAnchor(TypedId? anchor)
		{
            if (!GetIsEnabled())
                return;

            if (GetIsActive())
				throw new InvalidOperationException(StringTable.Text494());

			SetAnchor(anchor);
            var loc = pressEvent.Value.Location;
			var invoked = Pressed?.Invoked(this, PressedArgs.Reset(anchor, loc.XY())).ShouldStart ?? false;
			SetIsActive(invoked);
			var swallowed = PressedArgs.Swallowed;
			if(!GetIsActive())
				OnActiveChanged();

			// Capturing and holding buttons are switched on only for anchors other than FirstZero,
			// which OnPress also never blocks.
			if (GetIsActive() && (anchor != TypedId.FirstZero))
			{
				hook.IsCapturing = true;
				hook.IsHoldingButtons = true;
			}
			wavingSince = (GetIsActive() && !swallowed) ? DateTime.UtcNow : DateTime.MaxValue;
        }
		
		/// <summary>
		/// Runs on the anchor's release or on a waving timeout. lastTriggerTime lets OnWheel block
		/// scrolling for 150 ms afterwards.
		/// </summary>
		public override void Reset( )
		{
            if (!GetIsEnabled())
                return;

			lastTriggerTime = DateTime.UtcNow;
			hook.IsCapturing = false;
			hook.IsHoldingButtons = false;
			
			if( GetIsActive() )
			{
				// The state is copied first because OnActiveChanged clears it.
				var loc = pressEvent.Value;
				var locOrigin = releaseEvent;
				var gesture = GetAnchor();
				var waving = IsWavingTimedOut();
				var wavingPopped = otherButtonPressed;
				var totalWavingDist = maxDistanceSq;
				OnActiveChanged();

				var point = loc.Location;
                var locOrigin_ = !locOrigin.HasValue ? loc : locOrigin.Value;
                // A drag needs no timeout and a maximum distance above the spacing. With spacing
                // 10 the limit is 100, so a maximum of 144 (12 px) counts as a drag.
                var wavingLast = !waving && totalWavingDist > GetPointSpacing() * GetPointSpacing();
				// The replayed press takes the release's time and the release is shifted 10 later,
				// so the pair keeps its order.
				if (locOrigin.HasValue)
				{
					loc.SetTime(locOrigin.Value.GetTime());
					var origin = locOrigin.Value;
					origin.SetTime(origin.GetTime() + 10);
					locOrigin = origin;
				}
				
				// Without a Released handler the distance test decides. After a drag or a second
				// button, nothing is replayed.
				var invoked = Released?.Invoked(this, ReleasedArgs.Reset(gesture, locOrigin_.Location.XY(), wavingLast, waving)).IsValidDrag ?? wavingLast;
				if (invoked || wavingPopped)
					return;
				
                // A FirstZero press was never blocked, so it needs no replay.
                if (gesture == TypedId.FirstZero)
					return;

                Log.Debug(StringTable.Text495(), loc.Location.XY());
				loc.SetTag(HostContext.GetCurrent().InputTag);
				var input = loc.ToInput();
                // Without a recorded release (a waving timeout) the cursor is moved back to the
                // press point before the press is posted.
                if(locOrigin == null)
                {
                    Log.Debug(StringTable.Text496(), point.x, point.y);
                    SetCursorPos( point.x, point.y );
                }
                hook.PostInput(input, 0);
				if (locOrigin != null)
				{
					var origin = locOrigin.Value;
					origin.SetTag(HostContext.GetCurrent().InputTag);
					hook.PostInput( origin.ToInput(), 8 );
				}
			}
			else
			{
                OnActiveChanged();
			}
		}
		
		/// <summary>
		/// Clears all per-gesture state, whether or not a gesture was active.
		/// </summary>
		public override void OnActiveChanged()
		{
			maxDistanceSq = 0;
			otherButtonPressed = false;
			SetIsActive(false);
			releaseEvent = null;
			SetAnchor(default);
			pressEvent = null;
		}

		private void OnPress( ref HookContext ctx, TypedId key)
		{
			Log.Trace( StringTable.Text497(), key, GetIsActive( ), ctx.IsInjected);
			// While active, a repeat of the anchor or any injected press is swallowed. Any other
			// key marks a second button and ends the waiting window.
			if(GetIsActive())
			{
				if(key == GetAnchor() || ctx.IsInjected)
				{
					ctx.Block();
					return;
				}

				otherButtonPressed = true;
				wavingSince = DateTime.MaxValue;
			}
			else
			{
				// Only real presses of keys listed in GetTriggerKeys can start a gesture.
				if(!ctx.IsInjected && GetTriggerKeys().Contains(key))
				{
					pressEvent = ctx.EventData;

					ApplyAnchor(key);

					if (GetIsActive())
					{
						if (key != TypedId.FirstZero)
						{
							// The starting press is blocked unless the anchor is FirstZero.
							// ClickGesture posts it again from Reset if no drag happens.
							ctx.Blocked = true;
						}

						return;
					}
				}
			}
		}
		
		private void OnRelease( ref HookContext ctx, TypedId key)
		{
			Log.Trace( StringTable.Text498(), key, GetIsActive( ));

            if (!GetIsActive())
			{
				// When inactive, a waiting window left open is closed.
				if(wavingSince < DateTime.UtcNow)
                {
                    wavingSince = DateTime.MaxValue;
                }
            }
            else
			{
				// Only the anchor's release ends the gesture. The event is stored first so that
				// Reset can replay it.
				if(GetAnchor() == key)
				{
					releaseEvent = ctx.EventData;
                    if (key != TypedId.FirstZero)
                    {
                        ctx.Blocked = true;
                    }

                    Reset( );
					wavingSince = DateTime.MaxValue;
				}
            }
        }

        private void OnWheel( ref HookContext ctx)
		{
			if ( GetIsActive( ))
			{
				// A wheel step during a gesture ends the waiting window.
				wavingSince = DateTime.MaxValue;
			}
			if (DateTime.UtcNow - lastTriggerTime < TimeSpan.FromMilliseconds( 150))
			{
				ctx.Blocked = true; //if a scroll event comes in, shortly after a gesture, do not forward it to Window.
			}
		}

		/// <summary>
		/// A timeout of zero or less disables it. For anchors matching IsFirst(3) or IsFirst(4) it
		/// is raised to at least 500 ms, so 200 becomes 500.
		/// </summary>
		private bool IsWavingTimedOut()
		{
			var gesture = GetAnchor( ).Value;
			var wavingTimeout = base.GetStartDragTimeoutMs( );
			if (wavingTimeout > 0)
			{
				if (gesture.IsFirst(3) || gesture.IsFirst(4))
				{
					wavingTimeout = Math.Max(500, wavingTimeout);
				}
			}

			return wavingTimeout > 0 && DateTime.UtcNow - wavingSince > TimeSpan.FromMilliseconds(wavingTimeout);
		}

		private void OnMove( ref HookContext ctx, POINT point)
		{
			if (!GetIsActive( ))
                return;

            var ts = DateTime.UtcNow;
			int sensitivity = GetPointSpacing() * GetPointSpacing();
			POINT loc = pressEvent.Value.Location;
			// Distance is measured from the press point, not from the previous move.
			var dist = POINT_Ext.DistanceSquared( loc, point );
			maxDistanceSq = Math.Max( dist, maxDistanceSq);
			// Inside the waiting window, moves shorter than the spacing are ignored.
			if (wavingSince < ts)
			{
				var gesture = GetAnchor();
				_ = gesture.Value;

				if (dist < sensitivity)
					return;

				if (IsWavingTimedOut())
				{
					//waving timeout
					Log.Debug(StringTable.Text499());
					Reset( );
					return;
				}
				wavingSince = DateTime.MaxValue;

				// Ending the wait restarts reporting from the press point. lastMovePoint is set
				// one spacing off diagonally, so with spacing 10 its squared distance is 200 ≥
				// 100, and the next check reports the press point at once.
				point = loc;
				lastMovePoint = new POINT { x = point.x - GetPointSpacing( ), y = point.y - GetPointSpacing() };
			}

            var anchor = GetAnchor();
            // Moves are reported for a non-FirstZero anchor or after a second button was pressed.
            if (anchor != TypedId.FirstZero || otherButtonPressed)
			{
				if(POINT_Ext.DistanceSquared(lastMovePoint, point) >= sensitivity)
				{
					lastMovePoint = point;
					Moved?.Invoke(this, MovedArgs.Reset(anchor, point.XY()));
				}
			}
        }
	}
}

namespace Automation
{
    /// <summary>
    /// Tracks the cursor against the bounds of its monitor and raises corner and edge callbacks.
    /// </summary>
    internal class ScreenEdgeWatcher : EdgeSettings
	{
		RectEdgeCorner lastEdge;
		/// <summary>
		/// Set when CornerFilter accepts the corner just entered. Swipes are reported only while it
		/// is set.
		/// </summary>
		private bool edgeActive;
		private Vec2 lastSwipePoint;
		/// <summary>
		/// Cached monitor bounds, dropped on any display change so they are looked up again.
		/// </summary>
		private Rectangle? screenRect;

		public ScreenEdgeWatcher(InputHook inputHook)
		{
			inputHook.Events += this.OnInput;
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
		}
		

        /// <summary>
        /// Reacts to moves only, and reads the real cursor position instead of the event's point.
        /// </summary>
        private void OnInput( object sender, ref HookContext h)
		{
			if (!GetIsEnabled())
				return;
			
			var p = h.EventData;
			double dist = 0;
			if (!p.TryGetMove(out POINT _))
				return;

			lastEdge = GetCurrentCorner();

			if (!User32Ex.TryGetCursorPos().Let(out var cursor))
				return;

			// The bounds are looked up again only when the cursor leaves the cached rectangle. The
			// cursor is then clamped into the new bounds.
			if (!screenRect.Let(out var tempRect) || !tempRect.Contains((System.Drawing.Point)cursor))
			{
				screenRect = tempRect = ScreenUtil.NearestBounds(cursor);
				cursor = (POINT) RectangleExt.Clamp( tempRect, (System.Drawing.Point)cursor );
			}
			if (tempRect.IsEmpty)
				return;
			Tracker.Update(new Vec4( tempRect.X, tempRect.Y, tempRect.Width, tempRect.Height), cursor.XY(), out dist);
			CurrentDistance = dist;

			// While locked, the tracker still updates the distance, but no callbacks are raised.
			if(GetIsLocked()) return;
			var edge = GetCurrentCorner();
			// On a corner change, the old corner is reported left before the new one goes through
			// the filter. An accepted entry blocks this move and starts the swipe reference.
			if(edge != lastEdge)
			{
				if(lastEdge.HasValue())
				{
                    CornerLeft?.Invoke(lastEdge, cursor.XY(), dist);
                    edgeActive = false;
				}

                if (edge.HasValue())
                    edgeActive = CornerFilter?.Invoke(edge, cursor.XY()) ?? false;
                

                if( edgeActive)
				{
					h.Block();
					lastSwipePoint = cursor.XY();
				}
			}
			else
			if( edgeActive && edge.AsEdge( out var side) && p.TryGetMove(out POINT _))
			{
				// Measures motion along the edge: x on top and bottom, y on left and right. If
				// lastSwipePoint.X is 100 and the cursor is at 125, then 25 > 20 raises a swipe
				// and the reference moves on.
				var tolerance = 20;
				double which;
				switch (side)
				{
					case RectEdge.Top: which = cursor.x - lastSwipePoint.X; break;
					case RectEdge.Right: which = cursor.y - lastSwipePoint.Y; break;
                    case RectEdge.Bottom: which = cursor.x - lastSwipePoint.X; break;
                    case RectEdge.Left: which = cursor.y - lastSwipePoint.Y; break;
                    default: throw new ArgumentOutOfRangeException();
				}

				if (Math.Abs(which) > tolerance)
				{
					EdgeSwiped?.Invoke(side, cursor.XY());
					lastSwipePoint = cursor.XY();
				}
			}
		}
		

		private void OnDisplaySettingsChanged(object? sender, EventArgs e)
		{
			screenRect = null;
		}
	}
}

namespace Automation { 


	/// <summary>
	/// Turns wheel steps into keys and consumes key presses accepted by KeyFilter.
	/// </summary>
	class WheelGesture : StrokeCallbacks
	{
		/// <summary>
		/// Keys whose press this recognizer blocked, so that only their releases are blocked too.
		/// </summary>
		HashSet<TypedId> pressedKeys = new HashSet<TypedId>( 4 );
		private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger( );

		private (long Vert, long Hori) wheelDelta = (0, 0);

		private DateTime lastWheelTime = DateTime.UtcNow;
		public WheelGesture(InputHook inputHook)
		{
			inputHook.Events += this.OnInput;
		}
		
		private void OnInput( object sender, ref HookContext ctx)
		{
			// Events already blocked by another handler, or injected ones, are skipped.
			if(ctx.Blocked)
				return;
			if (ctx.IsInjected)
				return;

			ref var eventData = ref ctx.EventData;

			if (eventData.TryGetMove(out POINT point))
			{
				PointMoved?.Invoke(point.XY());
			}
			else
			if (eventData.TryGetWheel(out (long, long) wheel))
			{
                if (wheel.Item1 == 0 && wheel.Item1 == wheel.Item2) //zero reported by some drivers, maybe for cancelling a stuck wheel. usually the same as a gesture key-up
				{
					return;
				}

                var ts = DateTime.UtcNow;
				bool stale = (ts - lastWheelTime) > TimeSpan.FromMilliseconds(250);
				// A step in the same direction keeps the total. An opposite step flips its sign:
				// 60 then -120 gives -60 + -120 = -180. An axis that is zero in this event clears
				// its total.
				wheelDelta.Vert *= Math.Sign( wheel.Item1)*Math.Sign(wheelDelta.Vert);
				wheelDelta.Hori *= Math.Sign( wheel.Item2)*Math.Sign(wheelDelta.Hori);
				wheelDelta.Vert += wheel.Item1;
				wheelDelta.Hori += wheel.Item2;

				Console.WriteLine(wheel);

				TypedId? key = null;

				// A total reaching 110, or any non-zero total after a gap of more than 250 ms,
				// becomes a key and is cleared. The horizontal axis is checked first, and each
				// event yields at most one key.
				if (Math.Abs(wheelDelta.Hori) >= 110 || (wheelDelta.Hori != 0 && stale))
				{
					key = TypedId.CreateFourth(wheelDelta.Hori);
					wheelDelta.Hori = 0;
				}
				else if (Math.Abs(wheelDelta.Vert) >= 110 || (wheelDelta.Vert != 0 && stale))
				{
					key = TypedId.CreateThird(wheelDelta.Vert);
					wheelDelta.Vert = 0;
				}
				else if (stale)
				{
					wheelDelta.Vert = wheelDelta.Hori = 0;
				}

				lastWheelTime = ts;

				
				if (key.Let(out var wheelKey))
				{
					// The wheel key is blocked and raised through KeyHeld only if KeyFilter
					// accepts it. It is dropped when no filter is set.
					if(base.KeyFilter?.Invoke(wheelKey, eventData.Location.XY())??false)
					{
						ctx.Block();
						KeyHeld?.Invoke(wheelKey);
                    }
				}
			}
			else
			if (eventData.TryGetPress(out (long, bool) pressed))
			{
				if(base.KeyFilter?.Invoke( (TypedId)pressed, eventData.Location.XY()) ?? false)
				{
					Log.Trace(StringTable.Text500(), pressed);

					ctx.Block();
					pressedKeys.Add((TypedId)pressed);
				}
			}
			else
			if (eventData.TryGetRelease(out (long, bool) released))
			{
				// KeyHeld is raised for every release, but the release is only swallowed if this
				// recognizer swallowed the matching press.
				var handling = KeyHeld?.Invoke((TypedId)released) ?? false;
				if (pressedKeys.Remove((TypedId)released) && handling)
				{
					ctx.Block();
				}
			}
		}
	}
}

namespace Automation
{ 
	

	/// <summary>
	/// The two dictionaries are lookup caches owned by this resolver and handed to
	/// TryMatchProcessName on every query.
	/// </summary>
	class TargetResolver : IHitTester
	{
		private Dictionary<string, string?> processNames = new Dictionary<string, string?>( 32 );

		private List<string> knownPaths = new List<string>( 32 );

		SpecialTarget? IHitTester.HitSpecial(in TargetQuery query, IReadOnlyList<SpecialTarget> targets) => FindSpecialTarget(in query, targets);
		

		AppTarget? IHitTester.HitApp(in TargetQuery query, IReadOnlyList<AppTarget> targets) => FindAppTarget(in query, targets);

        public TargetResolver( )
		{
			
		}


        public AppTarget? FindAppTarget( in TargetQuery query, IReadOnlyList<AppTarget> targets)
		{
            // Only a match with a non-empty path is used. The list is scanned from the end, so
            // among targets with the same path the last one wins.
            if(WindowUtilities.TryMatchProcessName((int)query.Pid, knownPaths, processNames) is { } match && !string.IsNullOrEmpty(match.Item2))
            {
                for (var i = targets.Count - 1; i >= 0; i--)
                {
                    var v = targets[i];
                    if(v is PathTarget y && y.Path.Value == match.Item2)
                        return v;
                }
            }

			return null;
		}

		/// <summary>
		/// Returns the first target in list order whose kind matches the window. Other
		/// SpecialTarget types are never returned.
		/// </summary>
		public SpecialTarget? FindSpecialTarget( in TargetQuery query, IReadOnlyList<SpecialTarget> targets)
		{
			for( int i=0; i<targets.Count;i++)
			{
				var s = targets[i];
				if (s is WinDesktopTarget && WindowUtilities.IsDesktopWindow(new IntPtr(query.WinId)))
					return s;
				if (s is WinTaskbarTarget && WindowUtilities.MatchesTaskbarClass(new IntPtr(query.WinId)))
					return s;
			}

			return null;
		}

		
	}
	
}
