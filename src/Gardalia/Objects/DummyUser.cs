using System;

namespace Gardalia.Objects
{
    /// <summary>
    /// This class exists to avoid compiler warnings in the situation where variables
    /// are being used, but not changed. 
    /// </summary>
    public class DummyUser
    {
        /// <summary>
        /// Each Use overload exists only so a variable counts as used.
        /// </summary>
        public DummyUser()
        {
        }

        public static void Use(object anObject)
        {
        }
        /// <summary>
        /// The ref overloads reset the caller's variable to its default value.
        /// </summary>
        public static void Use(ref object anObject)
        {
            anObject = null;
        }

        public static void Use(ref int anInt)
        {
            anInt = 0;
        }

        public static void Use(ref Boolean aBool)
        {
            aBool = false;
        }
    }
}
