/*
 * Base class for drag detectors: it holds the start timeout, minimum move, trigger keys, the three
 * drag events and the dragging state, while subclasses implement StartDrag, EndDrag and Reset. The
 * Enabled setter hands each real change to the subclass's Reset.
 */
using DortaRa.CGMath;
using static DortaRa.IUtil;

namespace DortaRa.WGCore
{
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
		
		/// <summary>
		/// Each args object is created once per detector, so subclasses can fill and raise the same
		/// instance for every event.
		/// </summary>
		protected DragStartEventArgs _startArgs = new();
		protected DragEndEventArgs _endArgs = new();
		protected DragEventArgs _dragArgs = new ();

	}
}
