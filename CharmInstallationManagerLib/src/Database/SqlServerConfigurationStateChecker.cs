/*
 * Checks and corrects the network settings of the SQL Server instance named CHARM through the SMO
 * WMI classes. CheckState reads two conditions: whether the Tcp protocol is enabled, and whether
 * the entries bound to IPAddress.Any use port 10174 with dynamic ports cleared. Each reader and
 * writer looks the instance up again through GetInstance and throws AccessViolationException if it
 * is not found. Changes are committed with Alter. SqlServerRunningStateChecker lists this checker
 * as a dependency and restarts the service when this one reports Changed.
 */
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.StateCheckers;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Microsoft.SqlServer.Management.Smo.Wmi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Database
{
    public class SqlServerConfigurationStateChecker : StateChecker
    {
        public override string Name => "MSSQL Configuration (Network)";
        public override int Number => 28;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        /// <summary>
        /// GetInstance compares this name exactly against the WMI instance names.
        /// </summary>
        private const string InstanceName = "CHARM";

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {

            var results = new StateCheckResults();

            bool tcpEnabled = false;
            // Both readers make blocking WMI queries and run on the thread pool. An exception from
            // either one propagates out of CheckState uncaught.
            await Task.Run(() => tcpEnabled = HasTcpIpEnabled());

            bool portSet = false;
            await Task.Run(() => portSet = HasTcpIpPortSet());
            
            results.LogMessage($"TCP/IP Enabled: {tcpEnabled} ");
            results.LogMessage($"Port Set: {portSet}");

            // HasTcpIpPortSet also returns false when Tcp is disabled, so a disabled protocol
            // marks both conditions for repair.
            if (!tcpEnabled || !portSet)
            {
                results.Changed = true;
            }


            if (testOnly || !results.Changed)
                return results;




            // Each repair runs only for the condition that failed. Changed stays true whatever the
            // repair methods return.
            if(!tcpEnabled)
            EnableTcpIp();

            if (!portSet)
                EnableTcpIpPort();

            return results;
        }

        /// <summary>
        /// Returns IsEnabled of the first protocol named Tcp, or false when the instance has no
        /// such protocol.
        /// </summary>
        public bool HasTcpIpEnabled()
        {
            var instance = GetInstance();
            if (instance == null)
            {
                throw new AccessViolationException("Instance Not Found");
            }

            // According to msdn http://goo.gl/7p8oQ 
            // .ServerProtocol['Tcp']'.IPAddresses['IPAll']'.IPAddressProperties['TcpPort'].Value

            foreach (ServerProtocol protocol in instance.ServerProtocols)
            {
                if (protocol.Name == "Tcp")
                {
                    return protocol.IsEnabled;
                }
            }

            return false;
        }


        /// <summary>
        /// Enables Tcp and commits the change with Alter, or returns false when no Tcp protocol
        /// exists. The service restart comes from SqlServerRunningStateChecker when it receives
        /// this checker's Changed result.
        /// </summary>
        public bool EnableTcpIp()
        {
            var instance = GetInstance();
            if (instance == null)
            {
                throw new AccessViolationException("Instance Not Found");
            }

            // According to msdn http://goo.gl/7p8oQ 
            // .ServerProtocol['Tcp']'.IPAddresses['IPAll']'.IPAddressProperties['TcpPort'].Value

            foreach (ServerProtocol protocol in instance.ServerProtocols)
            {
                if (protocol.Name == "Tcp")
                {
                    protocol.IsEnabled = true;
                    protocol.Alter();
                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Queries the 64-bit WMI provider first and then the 32-bit one. Returns null when neither
        /// lists an instance named CHARM, and every caller turns that into an
        /// AccessViolationException.
        /// </summary>
        private Microsoft.SqlServer.Management.Smo.Wmi.ServerInstance GetInstance()
        {
            var servers = new ManagedComputer
            {
                ConnectionSettings =
                {
                    ProviderArchitecture = ProviderArchitecture.Use64bit
                }
            };

            var results = servers.ServerInstances.Cast<ServerInstance>();
            foreach (var instance in results.Where(instance => instance.Name == InstanceName))
            {
                return instance;
            }

            // Try x86, in case.
            var servers32 = new ManagedComputer
            {
                ConnectionSettings =
                {
                    ProviderArchitecture = ProviderArchitecture.Use32bit
                }
            };

            var results32 = servers32.ServerInstances.Cast<ServerInstance>();
            return results32.FirstOrDefault(instance => instance.Name == InstanceName);
        }

        /// <summary>
        /// Returns true only if every entry bound to IPAddress.Any has both properties, an empty
        /// TcpDynamicPorts and a TcpPort of exactly 10174, and Tcp is enabled. Example: TcpPort
        /// 10174 with TcpDynamicPorts 0 returns false at the dynamic-port test. If there are no
        /// such entries, the result is just the protocol's enabled flag.
        /// </summary>
        private bool HasTcpIpPortSet()
        {
            var instance = GetInstance();
            if (instance == null)
            {
                throw new AccessViolationException("Instance Not Found");
            }

            // According to msdn http://goo.gl/7p8oQ 
            // .ServerProtocol['Tcp']'.IPAddresses['IPAll']'.IPAddressProperties['TcpPort'].Value
            
            foreach (ServerProtocol protocol in instance.ServerProtocols)
            {
                if (protocol.Name == "Tcp")
                {
                    foreach (ServerIPAddress ipAddress in protocol.IPAddresses)
                    {
                        if (Equals(ipAddress.IPAddress, System.Net.IPAddress.Any))
                        {

                            bool fTcpDynamicPorts = false;
                            bool fTcpPort = false;

                            foreach (IPAddressProperty property in ipAddress.IPAddressProperties)
                            {
                                if (property.Name == "TcpDynamicPorts")
                                {
                                    fTcpDynamicPorts = true;
                                    if (property.Value.ToString() != "")
                                    {
                                        return false;
                                    }
                                }

                                if (property.Name == "TcpPort")
                                {
                                    fTcpPort = true;
                                    if ( property.Value.ToString() != "10174")
                                    {
                                        return false;
                                    }
                                }
                            }

                            // A matching entry that lacks either property counts as not
                            // configured.
                            if(!fTcpDynamicPorts || !fTcpPort)
                            {
                                return false;
                            }
                        }
                    }

                    return protocol.IsEnabled;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears TcpDynamicPorts and sets TcpPort to 10174 on each entry bound to IPAddress.Any,
        /// commits them all with one Alter and returns whether Tcp is enabled. If an entry lacks
        /// either property, the method returns false before Alter, so nothing assigned in this call
        /// is saved.
        /// </summary>
        public bool EnableTcpIpPort()
        {
            var instance = GetInstance();
            if (instance == null)
            {
                throw new AccessViolationException("Instance Not Found");
            }

            // According to msdn http://goo.gl/7p8oQ 
            // .ServerProtocol['Tcp']'.IPAddresses['IPAll']'.IPAddressProperties['TcpPort'].Value

            foreach (ServerProtocol protocol in instance.ServerProtocols)
            {
                if (protocol.Name == "Tcp")
                {
                    foreach (ServerIPAddress ipAddress in protocol.IPAddresses)
                    {
                        if (Equals(ipAddress.IPAddress, System.Net.IPAddress.Any))
                        {
                            bool fTcpDynamicPorts = false;
                            bool fTcpPort = false;


                            foreach (IPAddressProperty property in ipAddress.IPAddressProperties)
                            {
                                if (property.Name == "TcpDynamicPorts")
                                {
                                    fTcpDynamicPorts = true;
                                    // An empty dynamic-port value together with the fixed port is
                                    // exactly what HasTcpIpPortSet checks for.
                                    property.Value = "";
                                }

                                if (property.Name == "TcpPort")
                                {

                                    fTcpPort = true;
                                    property.Value = "10174";
                                }
                            }

                            if (!fTcpDynamicPorts || !fTcpPort)
                            {
                                return false;
                            }
                        }
                    }
                    protocol.Alter();
                    return protocol.IsEnabled;
                }
            }

            return false;
        }

    }
}
