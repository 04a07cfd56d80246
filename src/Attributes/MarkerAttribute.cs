/*
 * Defines an attribute that can be placed several times on an assembly, type, member, parameter or
 * delegate, and that carries three boolean flags. Each flag is read and written through its own
 * Get/Set method pair rather than through a property. The constructor calls Bootstrap.Touch before
 * it sets the flags, so that call runs every time an instance is built.
 */
using System;
using System.Diagnostics.Tracing;

namespace Attributes
{
    [System.AttributeUsage(System.AttributeTargets.Assembly | System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Enum | System.AttributeTargets.Method | System.AttributeTargets.Property | System.AttributeTargets.Field | System.AttributeTargets.Event | System.AttributeTargets.Interface | System.AttributeTargets.Parameter | System.AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
    [System.Runtime.InteropServices.ComVisible(true)]
    internal sealed class MarkerAttribute : System.Attribute
    {
        private bool enabled;

        private bool visible;

        private bool active;

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetEnabled()
        {
            return enabled;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetVisible()
        {
            return visible;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetVisible(bool value)
        {
            visible = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetActive()
        {
            return active;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetActive(bool value)
        {
            active = value;
        }

        /// <summary>
        /// Each new instance starts with all three flags true, so a bare [Marker] reads as enabled,
        /// visible and active until a setter changes one.
        /// </summary>
        public MarkerAttribute()
        {
            Runtime.Bootstrap.Touch();
            enabled = true;
            visible = true;
            active = true;
        }
    }
}
