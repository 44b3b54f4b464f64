/*
 * Carries an image with its size, owning device and user ids, and three template slots, plus a
 * reader that builds TemplateItem rows from a query result. Each slot keeps a device part and a pc
 * part separately. The setter splits an incoming value with Templates.Parse, the getter joins the
 * parts back together, and the Template* properties expose each part alone.
 */
namespace BrileDex.iDSecure.db {
    public class DigitalImage {
        public int width;
        public int height;
        public string image;
        public long device_id;
        public long user_id;

        public bool Empty;
        /// <summary>
        /// With both parts present the getter returns "device|pc". With one part it returns that
        /// part as is, and with neither it returns null.
        /// </summary>
        public string template1 {
            get {
                if (device1 != null) {
                    if (pc1 != null)
                        return device1 + "|" + pc1;
                    else
                        return device1;
                } else
                    return pc1;
            }
            set {
                Templates.Parse(value, out device1, out pc1);
            }
        }
        public string template2 {
            get {
                if (device2 != null) {
                    if (pc2 != null)
                        return device2 + "|" + pc2;
                    else
                        return device2;
                } else
                    return pc2;
            }
            set { Templates.Parse(value, out device2, out pc2); }
        }
        public string template3 {
            get {
                if (device3 != null) {
                    if (pc3 != null)
                        return device3 + "|" + pc3;
                    else
                        return device3;
                } else
                    return pc3;
            }
            set { Templates.Parse(value, out device3, out pc3); }
        }

        private string device1;
        private string device2;
        private string device3;
        private string pc1;
        private string pc2;
        private string pc3;
        public string TemplateDevice1 => device1;
        public string TemplateDevice2 => device2;
        public string TemplateDevice3 => device3;
        public string TemplatePC1 => pc1;
        public string TemplatePC2 => pc2;
        public string TemplatePC3 => pc3;
    }
    public class TemplateItem : IDataReaderItem<TemplateItem> {
        public long idUser;
        public bool panic;
        public string Template;
        /// <summary>
        /// Expects columns in the order user id, panic flag, template, fallback template. Column 3
        /// is read only when column 2 is DB null.
        /// </summary>
        public TemplateItem ReaderItem(System.Data.Common.DbDataReader reader) {
            string Template = null;
            if (reader.IsDBNull(2)) {
                Template = reader.GetString(3);
            } else {
                Template = reader.GetString(2);
            }
            return new TemplateItem() { idUser = reader.GetInt64(0), panic = reader.GetBoolean(1), Template = Template };
        }
    }
}
