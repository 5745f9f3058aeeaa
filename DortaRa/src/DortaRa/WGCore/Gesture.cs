/*
 * Holds an ordered list of steps treated as one gesture and scores it against a recorded gesture.
 * Description maps each value Steps.O produces to the ToString() of that moment, and the
 * constructor keeps CurDesc set to the latest one. Clone gives a copy whose steps come from each
 * step's own Clone.
 */
using System.Collections;
using System.Reactive.Linq;
using DortaRa.RxEx;

namespace DortaRa.WGCore;
public class Gesture : IEnumerable<IStep> {
	
	public RxList<IStep> Steps { get; } = new();

	[NonSerialized]
	public readonly IObservable<string> Description;

	[NonSerialized]
	public string CurDesc;

	public IStep FirstStep() => Steps.FirstOrDefault();
	public IStep LastStep() => Steps.LastOrDefault();
	public Gesture(IEnumerable<IStep> steps = null) {
		if (steps != null) {
			Steps.AddRange(steps);
		}
		Description = Steps.O.Select(c => ToString());
		Description.Subscribe(d => CurDesc = d);
	}

	public void Add(IStep step) => Steps.Add(step);

	/// <summary>
	/// Sums per-step scores position by position. A count mismatch, an empty side or any step
	/// scoring infinity makes the result infinity.
	/// </summary>
	public double HitTest(Gesture raw) {
		if (raw.Steps.Count == 0 || Steps.Count == 0) {
			return double.PositiveInfinity;
		}

		var count = Steps.Count;
		if (count != raw.Steps.Count) {
			return double.PositiveInfinity;
		}
		var totalScore = 0.0;
		for (int i = 0; i < count; i++) {
			var step = Steps[i];
			var rawStep = raw.Steps[i];
			var score = step.HitTest(rawStep);
			if (double.IsPositiveInfinity(score)) {
				return double.PositiveInfinity;
			}
			totalScore += score;
		}
		return totalScore;
	}

	/// <summary>
	/// True when each of raw's steps scores finitely against the step at the same position here; an
	/// empty raw matches every gesture.
	/// </summary>
	public bool StartsWith(Gesture raw) {
		var rawStepCount = raw.Steps.Count;
		if (rawStepCount > Steps.Count) {
			return false;
		}

		var totalScore = 0.0;
		for (int i = 0; i < rawStepCount; i++) {
			var step = Steps[i];
			var rawStep = raw.Steps[i];
			var score = step.HitTest(rawStep);
			if (double.IsPositiveInfinity(score)) {
				return false;
			}
			totalScore += score;
		}
		return true;
	}
	public List<IStep>.Enumerator GetEnumerator() => Steps.GetEnumerator();

	IEnumerator<IStep> IEnumerable<IStep>.GetEnumerator() => Steps.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => Steps.GetEnumerator();

	public override string ToString() => String.Join("", Steps);

	public override bool Equals(object obj) {
		// Equal when both step lists match element by element.
		return obj is Gesture g && g.Steps.SequenceEqual(this.Steps);
	}

	public void CloneTo(Gesture target) {
		target.Steps.Clear();
		foreach (var step in Steps) {
			target.Steps.Add(step.Clone());
		}
	}
	public Gesture Clone() {
		var ret = new Gesture();
		this.CloneTo(ret);
		return ret;
	}
}
