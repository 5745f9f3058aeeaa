namespace App
{
    /// <summary>
    /// One step of a gesture path: a stroke, a key, a wheel axis or an edge/corner.
    /// </summary>
    abstract class GestureStroke
    {
        /// <summary>
        /// 0 for a match; infinity when the two steps can never match.
        /// </summary>
        public abstract double Distance(GestureStroke another);

        /// <summary>
        /// Returns an independent copy of this step.
        /// </summary>
        public abstract GestureStroke Next();
    }
}
