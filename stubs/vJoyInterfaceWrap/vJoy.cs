// Stand-in for the virtual-joystick wrapper vJoyInterfaceWrap and its driver, which no registry
// serves and whose device does not exist here: the driver reports not enabled and the device
// missing, nothing is acquired and no button is set, so the dashboard takes its no-device path.
namespace vJoyInterfaceWrap
{
    public enum VjdStat { VJD_STAT_OWN, VJD_STAT_FREE, VJD_STAT_BUSY, VJD_STAT_MISS, VJD_STAT_UNKN }

    public class vJoy
    {
        public bool vJoyEnabled() => false;

        public VjdStat GetVJDStatus(uint rID) => VjdStat.VJD_STAT_MISS;

        public bool AcquireVJD(uint rID) => false;

        public bool ResetVJD(uint id) => false;

        public bool SetBtn(bool Value, uint rID, uint nBtn) => false;
    }
}
