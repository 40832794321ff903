/*
 * Holds the sandbox and production registry base addresses as compile-time constants.
 */
namespace Code.Shared
{
    public static class RegistryConfig
    {
        public const string SandboxUrl = "https://registry-sandbox.example";
        public const string ProdUrl    = "https://registry.example";
    }
}
