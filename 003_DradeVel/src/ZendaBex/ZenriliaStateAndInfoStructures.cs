/*
 * Plain data holders for gateway status. InterfaceState records an interface name and state, with
 * optional channel lists and a call count. FileSystemInfo holds one file system's usage figures as
 * text. Both override ToString for compact display.
 */
using System;
using System.Collections.Generic;

namespace ZendaBex
{
    public class InterfaceState
    {
        private string m_iface;
        private string m_state;
        private List<ChannelState> m_channelstates;
        private List<string> m_channels;
        private int m_callcount;
        public string Interface { get { return m_iface; } set { m_iface = value; } }
        public string State { get { return m_state; } set { m_state = value; } }
        public List<ChannelState> ChannelStates { get { return m_channelstates; } set { m_channelstates = value; } }
        public List<string> Channels { get { return m_channels; } set { m_channels = value; } }
        public int CallCount { get { return m_callcount; } set { m_callcount = value; } }
        /// <summary>
        /// Channels and ChannelStates start null and CallCount starts at 0 until a caller sets
        /// them.
        /// </summary>
        public InterfaceState(string iface, string state)
        {
            m_iface = iface;
            m_state = state;
            m_channels = null;
            m_channelstates = null;
        }
        public override string ToString()
        {
            // Example: interface 'eth0' in state 'up' prints 'eth0=up'.
            return String.Format("{0}={1}", m_iface, m_state);
        }
        /// <summary>
        /// Nested type that pairs one channel name with its state. ToString prints them in the same
        /// name=state form.
        /// </summary>
        public class ChannelState
        {
            private string m_channel;
            private string m_state;
            public string Channel { get { return m_channel; } set { m_channel = value; } }
            public string State { get { return m_state; } set { m_state = value; } }
            public ChannelState(string channel, string state)
            {
                m_channel = channel;
                m_state = state;
            }
            public override string ToString()
            {
                return String.Format("{0}={1}", m_channel, m_state);
            }
        }
    }

    public class FileSystemInfo
    {
        /// <summary>
        /// All figures are kept as the strings supplied, so no unit conversion or arithmetic
        /// happens in this class.
        /// </summary>
        private string m_percentused;
        private string m_mountpoint;
        private string m_filesytem;
        private string m_used;
        private string m_available;
        private string m_size;

        public string PercentUsed { get { return m_percentused; } set { m_percentused = value; } }
        public string MountPoint { get { return m_mountpoint; } set { m_mountpoint = value; } }
        public string FileSystem { get { return m_filesytem; } set { m_filesytem = value; } }
        public string Used { get { return m_used; } set { m_used = value; } }
        public string Available { get { return m_available; } set { m_available = value; } }
        public string Size { get { return m_size; } set { m_size = value; } }

        public FileSystemInfo() { }
        public override string ToString()
        {
            // Example: mount point '/data', used '10M', percent '5%', size '200M' and available
            // '190M' give "mount '/data' uses 10M(5%) of 200M (190M available)".
            String msg = "mount '{0}' uses {1}({2}) of {3} ({4} available)";
            return String.Format(msg, m_mountpoint, m_used, m_percentused, m_size, m_available);
        }
    }
}
