// Stand-in for the maker's UtilsCalc unit converter: only the members ValteVik calls.
using System.Collections.Generic;

namespace UtilsCalc
{
    public static class Cache
    {
        // Unit code -> its primary unit code and the factor that turns a value into that unit.
        public static readonly Dictionary<string, (string Primary, double Factor)> Derivative = new Dictionary<string, (string, double)>
        {
            { "112", ("112", 1) },
            { "42", ("42", 1) },
            { "250", ("250", 1) },
            { "248", ("250", 0.1) },
        };
    }

    public class UnitValue
    {
        public string id { get; set; }
        public double? value { get; set; }
    }

    public static class Convert
    {
        // Null when the unit is not in the table.
        public static UnitValue ToPrimary(double value, string unit)
        {
            if (unit == null || !Cache.Derivative.TryGetValue(unit, out var d))
                return null;
            return new UnitValue { id = d.Primary, value = value * d.Factor };
        }
    }
}
