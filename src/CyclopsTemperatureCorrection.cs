/*
 * Corrects pyrometer temperatures for emissivity, reflected background and window transmission by
 * working in radiance rather than in temperature. Each device type has a table that maps evenly
 * spaced Celsius temperatures to energy values. Temperatures are turned into energy by linear
 * interpolation in that table, and energy is turned back into temperature with a binary search
 * plus interpolation. The overloads that take units convert to Celsius, apply the Celsius
 * correction, then convert the result back to the caller's unit.
 */
using System;

namespace CyclopsLoggerAndroid
{
    public class CyclopsTemperatureCorrection
    {
        public enum CyclopsTypes {C100,C160,C055,C390 }

        private CyclopsTemperatureCorrectionData _correctionData;
        private CyclopsTypes _cyclopsType;
        private int _tableLength = 0;

        public CyclopsTypes DeviceType 
        {
            get { return _cyclopsType; }
            set 
            { 
                // Setting the value it already holds does nothing, so the table is only reloaded
                // on a real change and _tableLength always matches it.
                if(_cyclopsType != value )
                {
                    _cyclopsType = value;

                    switch (_cyclopsType)
                    {
                        case CyclopsTypes.C055:
                            _correctionData = new C055CorrectionData();
                            break;

                        case CyclopsTypes.C100:
                            _correctionData = new C100CorrectionData();
                            break;

                        case CyclopsTypes.C160:
                            _correctionData = new C160CorrectionData();
                            break;

                        case CyclopsTypes.C390:
                            _correctionData = new C390CorrectionData();
                            break;
                    }

                    _tableLength = _correctionData.ScaleShapeTable.Length;
                }
            }

        }

        public CyclopsTemperatureCorrection()
        {
            // C100 is the enum's default value, so the field is first set to something else. That
            // way the DeviceType setter sees a change and loads a table, and without it
            // _correctionData would stay null.
            _cyclopsType = CyclopsTypes.C390;
            DeviceType = CyclopsTypes.C100;
        }

     
        // Assumes no gas losses (most emissive - metals, non-absorbant)
        public  double CorrectTempForBackground(double temperature, double background, double emissivity) // Temperatures are in CELSIUS
        {
            // With emissivity 1 the background term drops out, so the reading is returned
            // unchanged. Any other emissivity takes a table round trip, and its result is clamped
            // to the table's range.
            if (emissivity == 1 )
                return temperature;

            double area = GetEnergyFromTemperature(temperature);
            double backgroundArea = GetEnergyFromTemperature(background);

            // For example, with emissivity 0.5 the expression becomes 2 × target energy −
            // background energy, taking out the reflected half before scaling up.
            double correctedArea = (area - (1 - emissivity )* backgroundArea )/ emissivity;

            return GetTemperatureFromEnergy(correctedArea);
        }

        public double CorrectTempForBackground(double temperature, double background , double emissivity,TemperatureUnits.UnitTypes temperatureUnits )
        {
            double degc = TemperatureUnits.Convert(temperature, temperatureUnits, TemperatureUnits.UnitTypes.C);
            double backgroundC = TemperatureUnits.Convert(background , temperatureUnits, TemperatureUnits.UnitTypes.C);

            return TemperatureUnits.Convert(CorrectTempForBackground(degc, backgroundC, emissivity) , TemperatureUnits.UnitTypes.C, temperatureUnits);
        }

        /// <summary>
        /// Only the two temperatures are converted; emissivity and window are unitless ratios and
        /// pass through unchanged.
        /// </summary>
        public double CorrectTempForBackground(double temperature,double background, double emissivity,double window, TemperatureUnits.UnitTypes temperatureUnits)
        {
            double degc = TemperatureUnits.Convert(temperature, temperatureUnits, TemperatureUnits.UnitTypes.C);
            double backgroundC = TemperatureUnits.Convert(background, temperatureUnits, TemperatureUnits.UnitTypes.C);

            return TemperatureUnits.Convert(CorrectTempForBackground(degc,backgroundC,emissivity,window), TemperatureUnits.UnitTypes.C, temperatureUnits);

        }

        // From Cyclops manual
        // TObject = (EN-(1-EPSN)*EG)/EPSN*ES] 
        // EN = target radiance
        // EPSN = emissivity of target
        // ES = transmission of gas path
        // EG = radiance of the background within the colour-wavelength band
        public double CorrectTempForBackground(double temperature, double background, double emissivity , double window ) // Temperatures are in CELSIUS
        {
            double temperatureEnergy = GetEnergyFromTemperature(temperature);
            double backgroundEnergy = GetEnergyFromTemperature(background);
            
            // With a window of 1 this reduces to the three-argument form. Unlike that form, there
            // is no early return for emissivity 1, which gives target energy divided by window.
            double targetEnergy= (temperatureEnergy - window*(1-emissivity) * backgroundEnergy ) /  (emissivity* window);

            return GetTemperatureFromEnergy(targetEnergy);
        }


        public double CorrectTempForEmissivity(double temperature, double emissivity) // Temperatures are in CELSIUS
        {

            if (emissivity == 1)
                return temperature;

            double area = GetEnergyFromTemperature(temperature);
            // The table's energies rise with temperature, so an emissivity below 1 raises the
            // result. For example, 0.8 scales the energy by 1.25.
            area = area / emissivity;

            return GetTemperatureFromEnergy(area);

        }


        public double CorrectTempForEmissivity(double temperature, double emissivity, TemperatureUnits.UnitTypes unitType)
        {
            double degreesc = TemperatureUnits.Convert(temperature, unitType, TemperatureUnits.UnitTypes.C);
            return TemperatureUnits.Convert(CorrectTempForEmissivity(degreesc, emissivity), TemperatureUnits.UnitTypes.C, unitType);
        }

        // Returns energy in image output units
        private double GetEnergyFromTemperature(double temperature) // Temperatures are in CELSIUS
        {
            // Temperatures at or beyond either end are clamped to the end entries, so the
            // interpolation below never indexes past the table.
            if (temperature >= _correctionData.MaxTemperature)
                return _correctionData.ScaleShapeTable[_tableLength - 1];

            if (temperature <= _correctionData.MinTemperature)
                return _correctionData.ScaleShapeTable[0];

            // For example, with a minimum of 500, a step of 10 and a temperature of 523, the index
            // is 2 and the fraction is 0.3. The result is then the entry at 2 plus 0.3 of the gap
            // to the entry at 3.
            int index = (int)((temperature - _correctionData.MinTemperature) / _correctionData.TemperatureStep);

            uint lower = _correctionData.ScaleShapeTable[index];
            double y = _correctionData.ScaleShapeTable[index + 1] - lower;
            double frac = ((temperature - _correctionData.MinTemperature) % _correctionData.TemperatureStep) / _correctionData.TemperatureStep;

            return lower + y * frac;
        }


        // Accepts energy in image output units, returns temperature in CELSIUS
        private double GetTemperatureFromEnergy(double energy) // energy is in image output units,
        {

            // The clamping mirrors GetEnergyFromTemperature, so the lookup below always sees an
            // energy strictly inside the table's span.
            if (energy <= _correctionData.ScaleShapeTable[0])
                return _correctionData.MinTemperature;

            if (energy >= _correctionData.ScaleShapeTable[_tableLength - 1])
                return _correctionData.MaxTemperature;

            // The energy is truncated to a whole table unit before the search, so any fractional
            // part of the energy does not affect the result.
            uint uenergy = (uint)energy;
            int index = FindTableIndex(uenergy);

            double l = uenergy - _correctionData.ScaleShapeTable[index];
            double frac = l / (_correctionData.ScaleShapeTable[index + 1] - _correctionData.ScaleShapeTable[index]);
            return _correctionData.MinTemperature + index * _correctionData.TemperatureStep + frac * _correctionData.TemperatureStep;

        }

        /// <summary>
        /// Returns the index of the largest entry that is no greater than the value, which requires
        /// an ascending table. For example, in {10, 20, 30} the value 25 makes BinarySearch return
        /// ~2 (−3), and −(−3) − 2 gives index 1.
        /// </summary>
        private int FindTableIndex(uint value)
        {
            int index = Array.BinarySearch(_correctionData.ScaleShapeTable, value);

            if (index < 0)
                index = -index - 2;

            return index;
        }

    }
}
