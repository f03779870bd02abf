// Stand-in for the Java interop types the app's Android files use (Java.Lang, Java.Security,
// Javax.Crypto, Java.Util.Concurrent). The keystore and cipher hand on to System.Security.Cryptography.
using System.Security.Cryptography;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string? message) : base(message) { }
    }

    public class IllegalStateException : Exception
    {
        public IllegalStateException(string? message = null) : base(message) { }
    }

    public interface ICharSequence { }

    /// <summary>A Java class handle: the .NET type it stands for.</summary>
    public sealed class Class : Object
    {
        public Type Type { get; }
        private Class(Type type) => Type = type;
        public static Class FromType(Type type) => new(type);
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string _value;
        public String(string value) => _value = value;
        public override string ToString() => _value;
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor
    {
        void Execute(Action command);
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }
}

namespace Java.Security
{
    public interface IKey { }

    public class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException(string? message = null) : base(message) { }
    }

    public class InvalidKeyException : GeneralSecurityException
    {
        public InvalidKeyException(string? message = null) : base(message) { }
    }

    /// <summary>
    /// The "AndroidKeyStore": keys by alias, kept for the life of the process (a device keeps them
    /// across restarts; nothing here outlives the process).
    /// </summary>
    public sealed class KeyStore : Java.Lang.Object
    {
        internal static readonly Dictionary<string, Javax.Crypto.SecretKeyStandIn> Keys = new();

        public interface ILoadStoreParameter { }

        public static KeyStore? GetInstance(string type) => new();

        public void Load(ILoadStoreParameter? param) { }

        public bool ContainsAlias(string alias) { lock (Keys) return Keys.ContainsKey(alias); }

        public IKey? GetKey(string alias, char[]? password) { lock (Keys) return Keys.GetValueOrDefault(alias); }

        public void DeleteEntry(string alias) { lock (Keys) Keys.Remove(alias); }
    }
}

namespace Javax.Crypto
{
    using Java.Security;
    using Java.Security.Spec;

    public enum CipherMode { EncryptMode = 1, DecryptMode = 2 }

    public interface ISecretKey : IKey { }

    /// <summary>An AES key made by the stand-in KeyGenerator and held by its keystore.</summary>
    public sealed class SecretKeyStandIn : ISecretKey
    {
        internal byte[] Bytes { get; }
        internal SecretKeyStandIn(byte[] bytes) => Bytes = bytes;
    }

    /// <summary>"AES/GCM/NoPadding" on System.Security.Cryptography.AesGcm: the tag (16 bytes)
    /// follows the ciphertext, as on Android.</summary>
    public sealed class Cipher : Java.Lang.Object
    {
        private const int TagLen = 16;
        private CipherMode _mode;
        private byte[] _key = [];
        private byte[]? _iv;

        public string Transformation { get; }
        private Cipher(string transformation) => Transformation = transformation;

        public static Cipher? GetInstance(string transformation) => new(transformation);

        public void Init(CipherMode mode, IKey? key)
        {
            if (mode == CipherMode.DecryptMode) throw new InvalidKeyException("IV required");
            Init(mode, key, null);
        }

        public void Init(CipherMode mode, IKey? key, IAlgorithmParameterSpec? spec)
        {
            _mode = mode;
            _key = (key as SecretKeyStandIn)?.Bytes ?? throw new InvalidKeyException("not a keystore key");
            _iv = spec is Spec.GCMParameterSpec gcm ? gcm.GetIV() : RandomNumberGenerator.GetBytes(12);
        }

        public byte[]? GetIV() => _iv?.ToArray();

        public byte[]? DoFinal(byte[]? input)
        {
            input ??= [];
            using var gcm = new AesGcm(_key, TagLen);
            if (_mode == CipherMode.EncryptMode)
            {
                var output = new byte[input.Length + TagLen];
                gcm.Encrypt(_iv!, input, output.AsSpan(0, input.Length), output.AsSpan(input.Length));
                return output;
            }
            if (input.Length < TagLen) throw new GeneralSecurityException("AEADBadTagException");
            var plain = new byte[input.Length - TagLen];
            try { gcm.Decrypt(_iv!, input.AsSpan(0, plain.Length), input.AsSpan(plain.Length), plain); }
            catch (CryptographicException) { throw new GeneralSecurityException("AEADBadTagException"); }
            return plain;
        }
    }

    /// <summary>Makes a random AES key under the alias of the spec it is given.</summary>
    public sealed class KeyGenerator : Java.Lang.Object
    {
        private string? _alias;
        private int _bits = 256;

        public static KeyGenerator? GetInstance(string algorithm, string provider) => new();

        public void Init(IAlgorithmParameterSpec? spec)
        {
            if (spec is Android.Security.Keystore.KeyGenParameterSpec k) { _alias = k.KeystoreAlias; _bits = k.KeySize; }
        }

        public ISecretKey? GenerateKey()
        {
            var key = new SecretKeyStandIn(RandomNumberGenerator.GetBytes(_bits / 8));
            if (_alias != null) lock (KeyStore.Keys) KeyStore.Keys[_alias] = key;
            return key;
        }
    }
}

namespace Javax.Crypto.Spec
{
    public sealed class GCMParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        private readonly byte[] _iv;
        public int TLen { get; }
        public GCMParameterSpec(int tLen, byte[]? src) { TLen = tLen; _iv = src?.ToArray() ?? []; }
        public byte[] GetIV() => _iv.ToArray();
    }
}
