// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): D3DX effects. An effect is
// created from an existing .fx file (a missing file fails with a Direct3DXException, as D3DX
// does), but nothing is compiled: the effect has one technique with one pass, keeps every
// parameter value it is given by name, and its passes draw nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Names an effect parameter or technique (D3DXHANDLE); a string converts to one.</summary>
    public sealed class EffectHandle
    {
        private readonly string name;

        private EffectHandle(string name)
        {
            this.name = name;
        }

        internal string Name { get { return name; } }

        public static EffectHandle FromString(string name)
        {
            return name == null ? null : new EffectHandle(name);
        }

        public static implicit operator EffectHandle(string name)
        {
            return FromString(name);
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>Handler for #include directives (ID3DXInclude); not used by the stand-in.</summary>
    public abstract class Include
    {
    }

    /// <summary>Pool of shared effect parameters (ID3DXEffectPool); parameters are not shared
    /// here.</summary>
    public sealed class EffectPool
    {
    }

    /// <summary>An effect with one technique of one pass that remembers its parameter values.</summary>
    public sealed class Effect : IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private bool disposed;

        private Effect()
        {
        }

        public static Effect FromFile(Device device, string sourceDataFile, Include includeFile,
                                      ShaderFlags flags, EffectPool pool, out string compilationErrors)
        {
            compilationErrors = "";
            return Open(device, sourceDataFile);
        }

        private static Effect Open(Device device, string sourceDataFile)
        {
            if (device == null) throw new ArgumentNullException("device");
            string path = TextureLoader.ResolvePath(sourceDataFile);
            if (!File.Exists(path))
                throw new Direct3DXException("The data is invalid: cannot find effect file '" + sourceDataFile + "'.");
            return new Effect();
        }

        public bool Disposed { get { return disposed; } }

        public void Dispose()
        {
            disposed = true;
        }

        // Parameter values, stored by name.
        public void SetValue(EffectHandle parameter, bool value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, int value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, float value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, Vector4 value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, Matrix value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, ColorValue value) { Store(parameter, value); }
        public void SetValue(EffectHandle parameter, BaseTexture value) { Store(parameter, value); }

        private void Store(EffectHandle parameter, object value)
        {
            if (parameter == null) throw new InvalidCallException("No effect parameter given.");
            values[parameter.Name] = value;
        }

        /// <summary>Starts the technique; returns the number of passes (1).</summary>
        public int Begin(FX flags)
        {
            return 1;
        }

        public void BeginPass(int pass)
        {
        }

        /// <summary>Applies parameter changes made inside a pass; nothing to do here.</summary>
        public void CommitChanges()
        {
        }

        public void EndPass()
        {
        }

        public void End()
        {
        }
    }
}
