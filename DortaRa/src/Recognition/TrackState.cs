namespace Recognition
{
    /// <summary>
    /// What the recognizer is tracking; null stands for idle.
    /// </summary>
    enum TrackState
    {
        Stroke,
        Edge,
        EdgeRejected
    }
}
