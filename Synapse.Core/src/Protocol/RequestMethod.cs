namespace Synapse.Core.Protocol;

public static class RequestMethod
{
    public static class Registry
    {
        public static bool IsKnownMethod(string method) => ProtocolConstants.MethodNames.Contains(method, StringComparer.Ordinal);

        /// <summary>setProperty is the one method that changes AutoCount state by its name alone.</summary>
        public static bool IsWriteMethod(string method) => string.Equals(method, "setProperty", StringComparison.Ordinal);
    }
}
