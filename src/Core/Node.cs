using System.Collections.Generic;

namespace FeiTi.Core
{
    /// <summary>一个节点：名字、类型、服务器，以及现成的 sing-box outbound。</summary>
    public class Node
    {
        public string Name = "";
        public string Type = "";
        public string Server = "";
        public int Port;
        public string SubId = "";
        /// <summary>配置里的 outbound tag，由 ConfigBuilder.AssignTags 给出。</summary>
        public string Tag = "";
        public Dictionary<string, object> Outbound = new Dictionary<string, object>();

        /// <summary>Keyed like NodeStats: subscription id + "/" + name, stable across refreshes.</summary>
        public string Key { get { return SubId + "/" + Name; } }

        /// <summary>QUIC 类协议只走 UDP，TCP ping 不到。</summary>
        public bool UdpOnly { get { return Type == "hysteria" || Type == "hysteria2" || Type == "tuic"; } }
    }

    public class ParseResult
    {
        public List<Node> Nodes = new List<Node>();
        public int Skipped;
    }
}
