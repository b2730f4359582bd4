/*
 * Describes one node: its id, host name, IP, and lists of instance types and instances, all
 * readable publicly and set through internal setters. The internal constructor starts both lists
 * empty, so ToString can enumerate the types before any setter runs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace uZone
{
    /// <summary>
    /// Class to contain information about node.
    /// </summary>
    public class Node
    {
        private string id_;
        private string hostname_;
        private string ip_;
        private List<String> instanceTypes_;
        private List<String> instances_;
    
        public string id { get { return id_; } }
        internal void SetId(string id_arg) { id_ = id_arg; }

        public string hostname { get { return hostname_; } }
        internal void SetHostname(string hostname_arg) { hostname_ = hostname_arg; }
            
        public string ip { get { return ip_; } }
        internal void SetIp(string ip_arg) { ip_ = ip_arg; }

        /// <summary>
        /// The getter returns the stored list itself, so changes made by callers alter this node's
        /// data.
        /// </summary>
        public List<String> instanceTypes { get { return instanceTypes_; } }
        internal void SetInstanceTypes(List<String> instanceTypes_arg) { instanceTypes_ = instanceTypes_arg; }

        public List<String> instances { get { return instances_; } }
        internal void SetInstances(List<String> instances_arg) { instances_ = instances_arg; }

        internal Node() {
            SetInstances(new List<String>());
            SetInstanceTypes(new List<String>());
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            
            foreach (string instanceType in instanceTypes)
            {
                sb.Append(instanceType + " ");
            }
            
            // Instances are not printed; types appear space-separated on their own line, e.g.
            // types a and b give "a b ".
            return "NodeID: " + id
                + ", HostName: " + hostname
                + ", IP: " + ip
                + ", InstanceTypes:\n" + sb
                + "\n";
        }

    } // Node
} // uZone
