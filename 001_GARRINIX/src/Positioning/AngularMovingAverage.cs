namespace GARRINIX.Positioning {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Calculates a moving average of angles in degrees. Unlike <see cref="MovingAverage" /> it
    /// averages on the circle, so 350 and 10 average to 0 rather than 180.
    /// </summary>
    public class AngularMovingAverage {
        // _numberOfAverages == the number of angles in the moving average.
        private readonly int _numberOfAverages;

        // Queue of the angles to average, in degrees.
        private readonly Queue<double> _values;

        // Running sums of the sines and cosines of the queued angles.
        private double _sinSum;
        private double _cosSum;

        /// <summary>
        /// Initializes a new instance of the <see cref="AngularMovingAverage"/> class.
        /// </summary>
        /// <param name="numberOfAverages">The number of angles in the moving average.</param>
        public AngularMovingAverage(int numberOfAverages) {
            this._numberOfAverages = numberOfAverages;
            this._values = new Queue<double>();
        }

        /// <summary>
        /// Gets the circular mean, 0 to 360, of the last "n" angles, where "n" is the number
        /// specified in the constructor. If there are not "n" angles, then this will return null.
        /// </summary>
        /// <value>The average of the last "n" angles.</value>
        public double? Average {
            get {
                if (this._values.Count != this._numberOfAverages) {
                    return null;
                }

                // The mean direction of the unit vectors; opposite angles cancel to atan2(0, 0) = 0.
                var average = Math.Atan2(this._sinSum, this._cosSum) * 180 / Math.PI;
                return average < 0 ? average + 360 : average;
            }
        }

        /// <summary>
        /// Adds an angle to the moving average, dropping the oldest once "n" are held.
        /// </summary>
        /// <param name="value">The angle in degrees.</param>
        public void AddValue(double value) {
            if (this._values.Count == this._numberOfAverages) {
                var oldValue = this._values.Dequeue();
                this._sinSum -= Math.Sin(ToRadians(oldValue));
                this._cosSum -= Math.Cos(ToRadians(oldValue));
            }

            this._values.Enqueue(value);
            this._sinSum += Math.Sin(ToRadians(value));
            this._cosSum += Math.Cos(ToRadians(value));
        }

        /// <summary>
        /// Clears the data from the moving average object.
        /// </summary>
        public void Clear() {
            this._sinSum = 0;
            this._cosSum = 0;
            this._values.Clear();
        }

        private static double ToRadians(double degrees) {
            return degrees * Math.PI / 180;
        }
    }
}
