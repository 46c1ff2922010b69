/*
 * Two plain data holders whose constructors copy each argument, unchecked, into a matching public
 * mutable field.
 */
namespace ValdaLor.Classes
{
    public class PSP
    {
        public int ID;
        public string Name;
        public string Link;
        /// <summary>
        /// Only an integer is stored, with no object reference, so nothing here ties it to an
        /// existing record.
        /// </summary>
        public int DeviceID;
        public PSP(int id, string name, string link, int deviceID)
        {
            this.ID = id;
            this.Name = name;
            this.Link = link;
            this.DeviceID = deviceID;
        }
    }

    public class PosDevice
    {
        public int ID;
        public string Name;
        public PosDevice(int id, string name)
        {
            this.ID = id;
            this.Name = name;
        }
    }
}
