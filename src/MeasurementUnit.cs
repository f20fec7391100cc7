/*
 * Pairs a float value with a unit name, set by the constructor and changeable later through
 * properties that store input without any check.
 */
namespace eLAB
{
    public class MeasurementUnit
    {
        private float componentValue;
        private string measurementUnitName;

        /// <summary>
        /// Reads and writes componentValue directly, so any float, including NaN or a negative, is
        /// kept.
        /// </summary>
        public float Value
        {
            get { return componentValue; }
            set { componentValue = value; }
        }

        public string UnitName
        {
            get { return measurementUnitName; }
            set { measurementUnitName = value; }
        }

        public MeasurementUnit(float value, string name)
        {
            Value = value;
            UnitName = name;
        }
    }
}
