namespace GARRINIX.Positioning {
    using System.Collections.Generic;

    /// <summary>
    /// Calculates a moving average of values.
    /// </summary>
    public class MovingAverage {
        // _numberOfAverages == the number of averages in the moving average.
        private readonly int _numberOfAverages;

        // Queue of the values to average.
        private readonly Queue<double> _values;

        // _average == the current average
        private double _average;

        // _buildupAverage == the sum of the values until we have enough data points to calculate the average.
        private double _buildupAverage;

        // _dataPointCount == the number of data points that we have collected in the moving average. Not to exceed _numberOfAverages.
        private int _dataPointCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="MovingAverage"/> class.
        /// </summary>
        /// <param name="numberOfAverages">The number of averages in the moving average.</param>
        public MovingAverage(int numberOfAverages) {
            this._numberOfAverages = numberOfAverages;
            this._values = new Queue<double>();
        }

        /// <summary>
        /// Gets the average of the last "n" values, where "n" is the number specified in the constructor.
        /// If there are not "n" values, then this will return null.
        /// </summary>
        /// <value>The average of the last "n" values.</value>
        public double? Average {
            get {
                // Null until exactly numberOfAverages values have been added since construction or
                // the last Clear.
                if (this._numberOfAverages == this._dataPointCount) {
                    return this._average;
                }

                return null;
            }
        }

        /// <summary>
        /// Adds a value to the moving average, thereby recalculating it.
        /// </summary>
        /// <param name="value">The value to add.</param>
        public void AddValue(double value) {
            if (this._dataPointCount != this._numberOfAverages) {
                // not enough data points yet, queue 'er up and do a buildup average
                this._dataPointCount++;
                this._values.Enqueue(value);
                this._buildupAverage += value;

                if (this._dataPointCount == this._numberOfAverages) {
                    // For example, with n = 3 and values 1, 2 and 3, the first average is 6 / 3 =
                    // 2.
                    this._average = this._buildupAverage / this._numberOfAverages;
                }
            } else {
                // remove the old number and add the new number in
                var oldValue = this._values.Dequeue();
                // Updated incrementally rather than re-summed. For example, an average of 2 over
                // 1, 2, 3 with 6 added gives 2 - 1/3 + 6/3 = 3.667, which equals (2 + 3 + 6) / 3.
                // Repeated updates can accumulate floating-point rounding.
                this._average = this._average - oldValue / this._numberOfAverages + value / this._numberOfAverages;
                this._values.Enqueue(value);
            }
        }

        /// <summary>
        /// Clears the data from the moving average object.
        /// </summary>
        public void Clear() {
            // All state is reset, so Average stays null until numberOfAverages new values arrive.
            this._dataPointCount = 0;
            this._average = 0;
            this._buildupAverage = 0;
            this._values.Clear();
        }
    }
}
