/*
 * Enumerates the HTTP methods POST and PUT; no other value is defined.
 */
namespace ElastiLog
{
    public enum ElastiLogMethod
    {
        POST,
        PUT
    }
}
