// Stand-in for DnDns (DnsQueryRequest.Resolve with SRV records), used by the service's settings to
// find the registrar; the query itself is done by DnsClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using DnDns.Enums;
using DnDns.Records;
using DnsClient;

namespace DnDns.Enums
{
    public enum NsType { SRV = 33 }

    public enum NsClass { ANY = 255 }

    public enum RCode { NoError = 0 }
}

namespace DnDns.Records
{
    public interface IDnsRecord
    {
        string Name { get; }
    }

    public class SrvRecord : IDnsRecord
    {
        public SrvRecord(string name, ushort priority, ushort port, string hostName)
        {
            Name = name;
            Priority = priority;
            Port = port;
            HostName = hostName;
        }

        public string Name { get; private set; }
        public ushort Priority { get; private set; }
        public ushort Port { get; private set; }
        public string HostName { get; private set; }
    }
}

namespace DnDns.Query
{
    public class DnsQueryResponse
    {
        public DnsQueryResponse(RCode rcode, IDnsRecord[] answers)
        {
            RCode = rcode;
            Answers = answers;
        }

        public RCode RCode { get; private set; }
        public IDnsRecord[] Answers { get; private set; }
    }

    public class DnsQueryRequest
    {
        /// <summary>Asks the system's name servers; only SRV queries are handed on.</summary>
        public DnsQueryResponse Resolve(string host, NsType type, NsClass nsClass, ProtocolType protocol)
        {
            // Any query type other than SRV throws NotSupportedException in this stub, whereas
            // DnDns resolves the other record types as well.
            if (type != NsType.SRV) throw new NotSupportedException("only SRV queries");
            var client = new LookupClient(new LookupClientOptions { UseTcpOnly = protocol == ProtocolType.Tcp });
            IDnsQueryResponse response = client.Query(host, QueryType.SRV, (QueryClass)(int)nsClass);
            IDnsRecord[] answers = response.Answers.SrvRecords()
                .Select(r => (IDnsRecord)new SrvRecord(r.DomainName.Value, r.Priority, r.Port, r.Target.Value))
                .ToArray();
            return new DnsQueryResponse((RCode)(int)response.Header.ResponseCode, answers);
        }
    }
}
