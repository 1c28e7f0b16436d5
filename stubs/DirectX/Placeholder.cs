namespace Microsoft.DirectX { internal static class Placeholder { } }
