/*
 * Defines an exception type that carries only a message, nothing more.
 */
namespace BRATAVIK.Idavoll
{
    public class JsonException : System.Exception
    {
        public JsonException(string message) : base(message) {}
    }
}
