/*
 * Immutable pairing of a display name with the byte used as the keyboard language register value.
 */
using CoreResources.MVVM;

namespace DeviceUpdater.Models
{
    public class KeyboardLanguage : BindableBase
    {
        #region Constructor

        /// <summary>
        /// Chains to the main constructor with a null name and register value 0x00.
        /// </summary>
        public KeyboardLanguage()
            : this(null, 0x00)
        { }

        public KeyboardLanguage(string name, byte registerValue)
        {
            Name = name;
            RegisterValue = registerValue;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Both properties are get-only and set once in the constructor, so the bindable base never
        /// needs to raise a change notification for them.
        /// </summary>
        public string Name
        {
            get;
        }

        public byte RegisterValue
        {
            get;
        }

        #endregion
    }
}
