// Stand-in for Mono.Android (Java.Lang, Java.Util): the Java object base and java.util.UUID.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid _value;

        private UUID(Guid value)
        {
            _value = value;
        }

        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        internal static UUID FromGuid(Guid value) => new UUID(value);

        // Java's UUID.toString(): lower-case 8-4-4-4-12 form; equals compares the value.
        public override string ToString() => _value.ToString("D");

        public override bool Equals(object obj) => obj is UUID other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();
    }
}
