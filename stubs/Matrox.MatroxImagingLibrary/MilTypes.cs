// Stand-in for the Matrox Imaging Library: the id and integer types.
using System;

namespace Matrox.MatroxImagingLibrary
{
    public struct MIL_ID : IEquatable<MIL_ID>
    {
        private readonly long _value;

        public MIL_ID(long value)
        {
            _value = value;
        }

        public static implicit operator MIL_ID(long value) => new MIL_ID(value);

        public static explicit operator long(MIL_ID id) => id._value;

        public static explicit operator MIL_ID(MIL_INT value) => new MIL_ID((long)value);

        public static bool operator ==(MIL_ID a, MIL_ID b) => a._value == b._value;

        public static bool operator !=(MIL_ID a, MIL_ID b) => a._value != b._value;

        public bool Equals(MIL_ID other) => _value == other._value;

        public override bool Equals(object obj) => obj is MIL_ID other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString();
    }

    public struct MIL_INT
    {
        private readonly long _value;

        public MIL_INT(long value)
        {
            _value = value;
        }

        public static implicit operator MIL_INT(long value) => new MIL_INT(value);

        public static implicit operator long(MIL_INT value) => value._value;

        public override string ToString() => _value.ToString();
    }
}
