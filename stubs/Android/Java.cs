// Stand-in for the Java side of Mono.Android: only what the app uses.
using System;

namespace Java.Lang
{
    public class Object
    {
    }

    public class String : Object
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
    }
}

namespace Android.Runtime
{
    // Names the app's Resource class, as in Xamarin's Resource.designer.cs.
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}
