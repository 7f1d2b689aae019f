namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when we have hit our max step count
    /// </summary>
    public class MaximumStepsReachedException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public MaximumStepsReachedException() : base() { }
    }
}
