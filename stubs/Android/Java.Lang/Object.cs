// Stands in for Java.Lang.Object and Java.Lang.String (Mono.Android's Java peers).
namespace Java.Lang
{
    /// <summary>
    /// Empty here; the real one wraps a JNI handle.
    /// </summary>
    public class Object
    {
    }

    public sealed class String : Object
    {
        readonly string _value;

        public String(string value)
        {
            _value = value ?? throw new System.ArgumentNullException(nameof(value));
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
