/*
 * Base type for one device's correction table: the Celsius range, the step between entries, and
 * energy values for each step from MinTemperature upward. Subclasses fill the protected fields;
 * CyclopsTemperatureCorrection needs the table to ascend.
 */
namespace CyclopsLoggerAndroid
{
    public class CyclopsTemperatureCorrectionData
    {
        protected int _maxTemp;
        protected int _minTemp;
        protected double _tempStep;
        protected uint[] _scaleShapeTable;

        internal int MaxTemperature
        {
            get { return _maxTemp; }
        }
        internal int MinTemperature
        {
            get { return _minTemp; }
        }
        internal double TemperatureStep
        {
            get { return _tempStep; }
        }
        internal uint[] ScaleShapeTable
        {
            get { return _scaleShapeTable; }
        }




    }
}
