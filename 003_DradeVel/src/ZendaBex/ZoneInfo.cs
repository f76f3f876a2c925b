/*
 * Holds six strings in public, writable fields that are set by one of two constructors. The
 * five-argument constructor stores null in winid, so code reading winid has to allow for null,
 * while the other five fields take whatever the caller passes, null included.
 */
namespace ZendaBex
{
    public class ZoneInfo
    {
        public ZoneInfo(string arg_cc, string arg_offset, string arg_region, string arg_zone, string arg_link, string arg_winid)
        {
            this.cc = arg_cc;
            this.offset = arg_offset;
            this.region = arg_region;
            this.zone = arg_zone;
            this.link = arg_link;
            this.winid = arg_winid;
        }

        public ZoneInfo(string arg_cc, string arg_offset, string arg_region, string arg_zone, string arg_link)
        {
            this.cc = arg_cc;
            this.offset = arg_offset;
            this.region = arg_region;
            this.zone = arg_zone;
            this.link = arg_link;
            this.winid = null;
        }

        public string cc;
        public string offset;
        public string region;
        public string zone;
        public string link;
        public string winid;
    }
}
