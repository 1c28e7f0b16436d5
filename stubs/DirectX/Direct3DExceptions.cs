// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): the exceptions Direct3D and D3DX
// throw that the game catches or may meet (lost device, reset needed, invalid call, failed load).
using System;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Base of the Direct3D errors.</summary>
    public class GraphicsException : DirectXException
    {
        public GraphicsException() : base("Error in the application.") { }
        public GraphicsException(string message) : base(message) { }
        public GraphicsException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The device is lost and cannot be reset yet (D3DERR_DEVICELOST).</summary>
    public class DeviceLostException : GraphicsException
    {
        public DeviceLostException() : base("The device has been lost but cannot be reset at this time.") { }
        public DeviceLostException(string message) : base(message) { }
    }

    /// <summary>The device is lost and can be reset now (D3DERR_DEVICENOTRESET).</summary>
    public class DeviceNotResetException : GraphicsException
    {
        public DeviceNotResetException() : base("The device has been lost but can be reset at this time.") { }
        public DeviceNotResetException(string message) : base(message) { }
    }

    /// <summary>The method call is invalid (D3DERR_INVALIDCALL).</summary>
    public class InvalidCallException : GraphicsException
    {
        public InvalidCallException() : base("The method call is invalid.") { }
        public InvalidCallException(string message) : base(message) { }
    }

    /// <summary>A D3DX helper (texture loader, effect compiler) failed, e.g. its file is missing
    /// or holds invalid data (D3DXERR_INVALIDDATA).</summary>
    public class Direct3DXException : GraphicsException
    {
        public Direct3DXException() : base("The data is invalid.") { }
        public Direct3DXException(string message) : base(message) { }
        public Direct3DXException(string message, Exception inner) : base(message, inner) { }
    }
}
