/*
 * Holds the description of one game instance as public read-only properties whose values are set
 * only through internal setters, so only code in this assembly fills them in. ToString renders all
 * six fields as multi-line text.
 */
using System;

namespace uZone
{
    /// <summary>
    /// Contains information about uZone instance.
    /// </summary>
    public class GameInstance
    {
        private string id_;
        private string type_;
        private string nodeId_;
        private string ip_;
        private int port_;
        private int requestId_;

        public string id { get { return id_; } }
        internal void SetId(string id_arg) { id_ = id_arg; }

        public string type { get { return type_; } }
        internal void SetType(string type_arg) { type_ = type_arg; }

        public string nodeID { get { return nodeId_; } }
        internal void SetNodeId(string nodeId_arg) { nodeId_ = nodeId_arg; }

        public string ip { get { return ip_; } }
        internal void SetIp(string ip_arg) { ip_ = ip_arg; }

        public int port { get { return port_; } }
        internal void SetPort(int port_arg) { port_ = port_arg; }

        public int requestId { get { return requestId_; } }
        internal void SetRequestId(int requestId_arg) { requestId_ = requestId_arg; }

        public override string ToString() {
            // Each newline comes before the comma of the next field, so continuation lines begin
            // with ", ", e.g. the Type line reads ", Type: x".
            return "\tID: " + id
                + ", NodeID: " + nodeID + "\n"
                + ", Type: " + type + "\n"
                + ", IP: " + ip + "\n"
                + ", Port: " + port
                + ", ReqID: " + requestId;
        }
    }
}
