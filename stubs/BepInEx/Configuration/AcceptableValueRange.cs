// Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange<T>: the values a setting may take;
// a value outside the range is clamped to its nearest end.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }

        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {_min} to {_max}");
    }
}
