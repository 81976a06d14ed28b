namespace PassingVessel
{
    /// <summary>
    /// Track options
    /// </summary>
    public class TrackOptions
    {
        /// <summary>
        /// centerline of the channel
        /// These XY coordinates will later give the corner points of the vessel track
        /// </summary>
        public string centerLine;
        /// <summary>
        /// corner points
        /// The points that give the course or vessel track
        /// </summary>
        public string cornerPoints;
        /// <summary>
        /// File to write the output
        /// </summary>
        public string output;
        /// <summary>
        /// speed over ground until the "warmup" length is reached
        /// </summary>
        public double speed;
        /// <summary>
        /// time step size at which output is retrieved
        /// </summary>
        public double dt;
        /// <summary>
        /// width of the chanel in which the track is located
        /// </summary>
        public double channelWidth;
        /// <summary>
        /// distance over which the speed increases from 0 to the maximum speed
        /// </summary>
        public double warmupLength;
        /// <summary>
        /// distance over which the velocity decreases frmo maximum speed to 0 at the end of the track
        /// </summary>
        public double warmdownLength;
        /// <summary>
        /// Circle that the vessel should try to stay within
        /// { {Xcircle, Ycircle, Rcircle},{Xarc, Yarc, Rarc} }
        /// Xcircle - the x-coordinate of the center of the circle
        /// Ycircle - the y-coordinate of the center of the circle
        /// Rcircle - the radius of the circle
        /// Xarc - the x-coordinate for the center of the arc
        /// Yarc - the y-coordiante for the center of the arc
        /// Rarc - the radius of the arc
        /// </summary>
        public double[,] circleArc;
        /// <summary>
        /// Number of points placed at a cornerpoint to make the desired angle at point
        /// </summary>
        public int pointsPerConer;
        /// <summary>
        /// Length of a single segment of the semi-smooth track
        /// </summary>
        public int ssLength;
    }
}
