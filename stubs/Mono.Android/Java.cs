// Stand-in of the Android host (Mono.Android), not Android: the Java.* types the app calls.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Only the .NET type name, without a namespace. Java's getClass gives the Java class with
        /// its package.
        /// </summary>
        public Class Class => new Class(GetType().Name);
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
        public static implicit operator Object(int value) => new Integer(value);
        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(string value) => new String(value);
        public static implicit operator Object(byte[] value) => new Array(value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public class Integer : Object
    {
        public static readonly Class Type = new Class("int");
        public int Value;
        public Integer(int value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public class Boolean : Object
    {
        public static readonly Class Type = new Class("boolean");
        public bool Value;
        public Boolean(bool value) { Value = value; }
        /// <summary>
        /// Gives "True" or "False" as .NET does, unlike Java's Boolean.toString, which gives "true"
        /// or "false".
        /// </summary>
        public override string ToString() => Value.ToString();
    }

    public class String : Object
    {
        public string Value;
        public String(string value) { Value = value; }
        public override string ToString() => Value;
    }

    internal class Array : Object
    {
        public byte[] Value;
        public Array(byte[] value) { Value = value; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class NoSuchMethodException : Exception
    {
        public NoSuchMethodException(string message) : base(message) { }
    }

    public class Class : Object
    {
        public string Name { get; }
        public Class(string name) { Name = name; }
        /// <summary>
        /// Accepts any name, unlike Java, which throws ClassNotFoundException for a class that does
        /// not exist.
        /// </summary>
        public static Class ForName(string name) => new Class(name);
        // The stand-in has no hidden Java methods: the app then tries its next way.
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes) =>
            throw new NoSuchMethodException(Name + "." + name);
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.Lang.Reflect
{
    public class Method : Java.Lang.Object
    {
        public Java.Lang.Object Invoke(Java.Lang.Object receiver, params Java.Lang.Object[] args) =>
            throw new Java.Lang.NoSuchMethodException("no hidden methods in the stand-in");
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly Guid _value;
        UUID(Guid value) { _value = value; }
        public static UUID FromString(string text) => new UUID(Guid.Parse(text));
        public override string ToString() => _value.ToString();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public override string ToString() => AbsolutePath;
    }
}
