/*
 * Holds four boolean flags and three integer settings in memory, each with a get and a set method.
 * Only the contrast setter checks its input.
 */
namespace QuaveNo
{
    public class UserParameter
    {
        private bool mEnableBacklight;
        private bool mEnableInterlock;
        private bool mAutoActivate;
        private bool mEnableLight;

        public bool GetEnableBacklight()
        {
            return mEnableBacklight;
        }

        public bool GetEnableInterlock()
        {
            return mEnableInterlock;
        }

        public bool GetAutoActivate()
        {
            return mAutoActivate;
        }

        public bool GetEnableLight()
        {
            return mEnableLight;
        }

        public void SetEnableBacklight(bool value)
        {
            mEnableBacklight = value;
        }

        public void SetEnableInterlock(bool value)
        {
            mEnableInterlock = value;
        }

        public void SetAutoActivate(bool value)
        {
            mAutoActivate = value;
        }

        public void SetEnableLight(bool value)
        {
            mEnableLight = value;
        }


        /// <summary>
        /// Defaults used until a setter changes them. The two time setters accept any value.
        /// </summary>
        private int mTimePowerOff = 127;
        private int mTimeLightOff = 127;
        private int mLCDContrast = 35;


        public int GetTimePowerOff()
        {
            return mTimePowerOff;
        }

        public int GetTimeLightOff()
        {
            return mTimeLightOff;
        }

        public int GetLCDContrast()
        {
            return mLCDContrast;
        }

        public void SetTimePowerOff(int value)
        {
            mTimePowerOff = value;
        }

        public void SetTimeLightOff(int value)
        {
             mTimeLightOff = value;
        }

        /// <summary>
        /// Values outside 30 to 50 are ignored and the previous contrast, 35 by default, is kept;
        /// for example, 60 leaves it unchanged.
        /// </summary>
        public void SetLCDContrast(int value)
        {
            if( value >= 30 && value <= 50)
            {
                mLCDContrast = value;
            }
        }
    }
}
