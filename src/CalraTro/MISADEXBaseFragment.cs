using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using QuaveNo;

namespace CalraTro
{
    /// <summary>
    /// Base for the tab pages; the main activity pushes connection, measurement, status, EEPROM and
    /// error events through these no-op hooks.
    /// </summary>
    public class MISADEXBaseFragment : Fragment
    {
        public virtual void UpdateConnection(bool completedSearching, int deviceStatus)
        {
            // override in derived class
        }

        public virtual void UpdateMeasurement(PMMMeasurement measurement, bool measurementFinished)
        {
            // override in derived class
        }

        public virtual void UpdateStatus(bool[] status)
        {
            // override in derived class
        }

        public virtual void UpdateEEPROM()
        {
            // override in derived class
        }

        public virtual void UpdateFragmentsWithError(int error)
        {
            // override in derived class
        }

        /// <summary>
        /// Null when the fragment is detached or hosted by another activity, so callers check it.
        /// </summary>
        public MainActivity GetMainActivity()
        {
            return this.Activity as MainActivity; 
        }
    }
}
