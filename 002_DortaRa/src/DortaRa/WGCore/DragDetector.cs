using DortaRa.CGMath;
using static DortaRa.IUtil;

namespace DortaRa.WGCore
{
	/// <summary>
	/// One instance per detector is reused through Reset for every event, so handlers should not
	/// keep a reference past the call.
	/// </summary>
	public class DragEventArgs : EventArgs {
		public Key? Key { get; protected set; }
		public Vec2 Pos { get; protected set; }

		public DragEventArgs Reset(Key? key, Vec2 pos) {
			Key = key;
			Pos = pos;
			return this;
		}
	}
	public class DragStartEventArgs : DragEventArgs
	{
		public bool ShouldStart { get; set; }
		public void SetShouldStart(bool value = true) {
			ShouldStart = value;
		}

		/// <summary>
		/// Hides the base Reset. Calling through a DragEventArgs reference leaves ShouldStart
		/// unchanged.
		/// </summary>
		public new DragStartEventArgs Reset(Key? key, Vec2 pos) {
			Key = key;
			Pos = pos;
			ShouldStart = false;
			return this;
		}
	}
	public class DragEndEventArgs : DragEventArgs
	{
		public bool IsValidDrag { get; set; }
		public bool IsTimeout { get; set; }

		public void SetValid(bool value = true) {
			IsValidDrag = value;
		}

		public DragEndEventArgs Reset(Key? key, Vec2 pos, bool isValidDrag, bool isTimeout) {
			Key = key;
			Pos = pos;
			IsValidDrag = isValidDrag;
			IsTimeout = isTimeout;
			return this;
		}
	}
	
	public abstract class AbstractDragDetector {
		public int StartTimeOut { get; set; } = 250;
		public List<Key> TriggerKeys { get; } = new(5);
		public int MinMove { get; set; } = 20;

		public EventHandler<DragStartEventArgs> DragStart;
		public EventHandler<DragEventArgs> DragMove;
		public EventHandler<DragEndEventArgs> DragEnd;

		public abstract void StartDrag(Key? key);
		public abstract void EndDrag();
		public abstract void Reset();

		public bool IsDragging { get; protected set; }
		public Key? DraggingKey { get; protected set; }
		
		/// <summary>
		/// Setting the same value does nothing. Any real change resets the detector.
		/// </summary>
		public bool Enabled {
			get => _enabled;
			set {
				if (value == _enabled) {
					return;
				}

				_enabled = value;
				Reset();
			}
		}

		private bool _enabled = true;
		
		protected DragStartEventArgs _startArgs = new();
		protected DragEndEventArgs _endArgs = new();
		protected DragEventArgs _dragArgs = new ();

	}
}
