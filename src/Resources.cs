/// <summary>
/// Exposes the assembly's bitmap resources as typed static properties. Every lookup goes through
/// one ResourceManager for the base name Resources, in the culture set through Culture.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal class Resources {
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal Resources() 
    {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
        get {
            // Created on first access and kept in the static field for all later lookups.
            if (object.ReferenceEquals(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resources", typeof(Resources).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }

    internal static System.Drawing.Bitmap DotGreen {
        get {
            // GetObject returns null for a missing name, and the cast passes that null through; an
            // object of another type makes the cast throw InvalidCastException.
            object obj = ResourceManager.GetObject("DotGreen", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static System.Drawing.Bitmap DotRed {
        get {
            object obj = ResourceManager.GetObject("DotRed", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static System.Drawing.Bitmap DotYellow {
        get {
            object obj = ResourceManager.GetObject("DotYellow", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static System.Drawing.Bitmap minus {
        get {
            object obj = ResourceManager.GetObject("minus", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
    
    /// <summary>
    /// Looks up the name plus rather than the property name, so renaming the property does not
    /// change the lookup.
    /// </summary>
    internal static System.Drawing.Bitmap PlusIcon {
        get {
            object obj = ResourceManager.GetObject("plus", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static System.Drawing.Bitmap progress {
        get {
            object obj = ResourceManager.GetObject("progress", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
        }
    }
}
