/*
 * Publishes a machine's status, print progress and log text to an MQTT broker as retained UTF-8
 * string messages under topics of the form prefix/serial number/field. Callers hand in data
 * through lock-guarded properties that raise change flags. StartPublish creates the client and
 * starts a background thread that polls every 100 ms, retries the connection no more often than
 * every 60 seconds, and publishes print status at the fast interval, machine identity at ten times
 * that interval and the log whenever it changes. Setting StopPublish to true ends that loop and
 * disconnects. PublishPrintEnd publishes last-print topics at once on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using uPLibrary.Networking.M2Mqtt.Utility;
using System.Threading;

namespace TELROTIA.Validation.Servicies
{
    /// <summary>
    /// Helper class for handling MQTT publishers
    /// </summary>
    public class MQTTPublisher
    {
        /// <summary>
        /// Replaced by StartPublish only when it is null or disconnected; the worker thread uses it
        /// without taking the lock.
        /// </summary>
        private MqttClient publisher;

        /// <summary>
        /// One lock for every property accessor. C# lock is re-entrant on the same thread, so
        /// setters that assign the flag properties while already holding it do not deadlock.
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// Kept for the publisher's whole lifetime: setters copy into this instance instead of
        /// replacing it, so every getter hands out the same shared object.
        /// </summary>
        private MachineStatus actualMachineStatus = new MachineStatus();
        private PrintStatus actualPrintStatus = new PrintStatus();
        private string serverUrl;
        /// <summary>
        /// Seconds that must pass between connection attempts; StartPublish also backdates
        /// lastMqqtConnection by this amount.
        /// </summary>
        private int mqttConnectionTimeOut = 60;

        private TimeSpan maxRefreshTimeFast;
        /// <summary>
        /// Always ten times the fast interval, derived in StartPublish.
        /// </summary>
        private TimeSpan maxRefreshTimeSlow;
        private DateTime lastMqqtPublishFast;
        private DateTime lastMqqtPublishSlow;
        private DateTime lastMqqtConnection;
        private Thread workingPublishThread;

        private bool stopPublish = false;
        /// <summary>
        /// Two flags are raised by the same setters so the fast and slow publishes each consume
        /// their own copy independently.
        /// </summary>
        private bool dataChanged = false;
        private bool dataChangedSlow = false;
        private bool logChanged = false;
        private string _tagPrefix = "TELROTIA";
        private string logMessage = "";
        /// <summary>
        /// Read only by publishLastPrint, which sends it as whole seconds.
        /// </summary>
        private TimeSpan elapsedTime = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Gets of sets the tag prefix that is used for publishin on the MQTT
        /// The publish tag will ve PREFIX/SERIALNUMBER/Value
        /// </summary>
        public string TagPrefix { get
            {
                lock (syncObj)
                {
                    return _tagPrefix;
                }
            }
            set
            {
                lock (syncObj)
                {
                    _tagPrefix = value;
                }
            }
        }

        /// <summary>
        /// Starts the MQTT Publisher
        /// </summary>
        /// <param name="url">The MQTTBroker IP address</param>
        /// <param name="port">The MQTTBroker port, if 0; the Default port is used</param>
        /// <param name="maxRefreshTime">Time between publish attempts</param>
        public void StartPublish(string url, int port, TimeSpan maxRefreshTime, string ipAddress, int webPort)
        {
            // With an empty url nothing else happens and no thread starts. If the client is
            // already connected, only the url and intervals change and no new thread is created.
            serverUrl = url;
            this.maxRefreshTimeFast = maxRefreshTime;
            // Example: maxRefreshTime of 500 ms gives a slow interval of 5000 ms.
            this.maxRefreshTimeSlow = TimeSpan.FromMilliseconds(maxRefreshTime.TotalMilliseconds * 10);

            if (!string.IsNullOrEmpty(serverUrl))
            {
                if (publisher == null || publisher.IsConnected == false)
                {
                    // Any port of zero or below uses the library's default port constructor.
                    if (port > 0)
                        publisher = new MqttClient(serverUrl, port, false, MqttSslProtocols.None, null, null);
                    else
                        publisher = new MqttClient(serverUrl);


                    // Backdated so the 60-second spacing in checkConnection already counts as
                    // elapsed and the worker's first attempt is not held back.
                    lastMqqtConnection = DateTime.Now - TimeSpan.FromSeconds(this.mqttConnectionTimeOut);
                    // The first fast or slow publish therefore waits at least one full interval
                    // after start.
                    lastMqqtPublishFast = DateTime.Now;
                    lastMqqtPublishSlow = DateTime.Now;


                    // Written through the getter into the shared instance, so no change flag is
                    // raised; these values go out with the next slow publish after a status set.
                    ActualMachineStatus.Host = ipAddress;
                    ActualMachineStatus.HostPort = webPort;

                    workingPublishThread = new Thread(publishWorkMethod);


                    // Cleared before Start so the new thread's loop does not exit at once because
                    // of an earlier stop.
                    StopPublish = false;
                    workingPublishThread.Start();
                }
            }
        }

        /// <summary>
        /// Gets or sets the actual machine status
        /// </summary>
        public MachineStatus ActualMachineStatus
        {
            get
            {
                lock (syncObj)
                {
                    // Returns the shared instance itself; the worker later reads its members
                    // outside the lock.
                    return actualMachineStatus;
                }
            }
            set
            {
                lock (syncObj)
                {
                    // Both flags are raised so the print-status publish and the machine-status
                    // publish each fire once their own interval has passed.
                    actualMachineStatus.Copy(value);

                    DataChanged = true;
                    DataChangedSlow = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the actual print status
        /// </summary>
        public PrintStatus ActualPrintStatus
        {
            get
            {
                lock (syncObj)
                {
                    return actualPrintStatus;
                }
            }
            set
            {
                lock (syncObj)
                {
                    actualPrintStatus.Copy(value);
                    DataChanged = true;
                    DataChangedSlow = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the actual log message
        /// </summary>
        public string LogMessage
        {
            get
            {
                lock (syncObj)
                {
                    return logMessage;
                }
            }
            set
            {
                lock (syncObj)
                {
                    // Only the latest message is kept; two sets within one 100 ms loop pass
                    // publish only the second.
                    logMessage = value;
                    LogChanged = true;
                }
            }
        }

        /// <summary>
        /// Controls the writing publish thread
        /// </summary>
        public bool StopPublish
        {
            get
            {
                lock (syncObj)
                {
                    return stopPublish;
                }
            }
            set
            {
                lock (syncObj)
                {
                    stopPublish = value;
                }
            }
        }


        protected bool DataChanged
        {
            get
            {
                lock (syncObj)
                {
                    return dataChanged;
                }
            }
            set
            {
                lock (syncObj)
                {
                    dataChanged = value;
                }
            }
        }

        protected bool DataChangedSlow
        {
            get
            {
                lock (syncObj)
                {
                    return dataChangedSlow;
                }
            }
            set
            {
                lock (syncObj)
                {
                    dataChangedSlow = value;
                }
            }
        }

        protected bool LogChanged
        {
            get
            {
                lock (syncObj)
                {
                    return logChanged;
                }
            }
            set
            {
                lock (syncObj)
                {
                    logChanged = value;
                }
            }
        }

        /// <summary>
        /// When a print ends this mehod is called to publish the info about the last performed print
        /// </summary>
        public bool PublishPrintEnd
        {
            set
            {
                lock (syncObj)
                {
                    // The assigned value is ignored: any assignment publishes at once on the
                    // caller's thread while holding the lock, with no connection check, and an
                    // exception from Publish reaches the caller because nothing catches it here.
                    publishLastPrint();
                }
            }
        }

        /// <summary>
        /// Elapsed time of the actual print
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get
            {
                lock (syncObj)
                {
                    return elapsedTime;
                }
            }
            set
            {
                lock (syncObj)
                {
                    elapsedTime = value;
                }
            }
        }

        /// <summary>
        /// The working thread method for mqtt
        /// </summary>
        private void publishWorkMethod()
        {
            // Polls every 100 ms until StopPublish is set; each pass may reconnect, then publish
            // whatever is due.
            while (StopPublish == false)
            {
                checkConnection();

                if (publisher.IsConnected == true)
                {
                    try
                    {
                        //published periodically
                        if (DateTime.Now - lastMqqtPublishFast > maxRefreshTimeFast && DataChanged)
                        {
                            // Cleared before publishing so a status set that lands during the
                            // publish raises the flag again for a later pass instead of being
                            // lost. Example: with a 500 ms interval and changes every 100 ms, at
                            // most one publish goes out per interval plus loop delay.
                            DataChanged = false;
                            publishPrintStatus();
                            lastMqqtPublishFast = DateTime.Now;                       
                        }

                        // Same pattern on the slow interval, for example once per 5000 ms when the
                        // fast interval is 500 ms.
                        if (DateTime.Now - lastMqqtPublishSlow > maxRefreshTimeSlow && DataChangedSlow)
                        {
                            DataChangedSlow = false;
                            publishMachineStatus();
                            lastMqqtPublishSlow = DateTime.Now;
                        }

                        // Not throttled: a changed log goes out on the next connected pass.
                        if (LogChanged)
                        {
                            LogChanged = false;
                            publishLog();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Sets the polling granularity: intervals and stop requests are noticed within
                // about 100 ms.
                Thread.Sleep(100);
            }
            // Runs once the loop ends, after the last pass has finished.
            publisher.Disconnect();

        }

        /// <summary>
        /// Publishes machine status
        /// </summary>
        private void publishMachineStatus()
        {
            string serialNumber = ActualMachineStatus.MachineSerialNumber;
            // Without a serial number nothing is sent, and since the caller already cleared the
            // flag this change is not retried until the next status set.
            if (string.IsNullOrEmpty(serialNumber))
                return;

            // Example topic with the default prefix and serial SN1: TELROTIA/SN1/MachineModel.
            string tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "MachineModel");
            string tagValue = ActualMachineStatus.MachineModel;
            // QoS 2 with the retain flag set, so the broker keeps the last value per topic and
            // hands it to subscribers that connect later.
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "IpAddress");
            // string.Format renders a null Host as an empty string.
            tagValue = string.Format("{0}", ActualMachineStatus.Host );
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "WebApiPort");
            tagValue = string.Format("{0}", ActualMachineStatus.HostPort );
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }

        /// <summary>
        /// Publishes the print status
        /// </summary>
        private void publishPrintStatus()
        {
            string serialNumber = ActualMachineStatus.MachineSerialNumber;
            if (string.IsNullOrEmpty(serialNumber))
                return;

            //Machine status data
            string tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "CoverStatus");
            // Requires CoverStatus to hold a value; otherwise Value throws, the worker's catch
            // ends this call, and the remaining topics of this batch are not sent.
            string tagValue = string.Format("{0}", (int)actualMachineStatus.CoverStatus.Value);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "LaserStatus");
            // A null laser status is published as the integer of LaserStatus.Off.
            tagValue = string.Format("{0}", actualMachineStatus.LaserStatus == null ? (int)LaserStatus.Off : (int)actualMachineStatus.LaserStatus);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "Status");
            // A null Status is published as 0.
            tagValue = string.Format("{0}", (int)actualMachineStatus.Status.GetValueOrDefault());
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            //Print Status Data
            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "FileName");
            // FileName and Material are passed straight to GetBytes, which throws on null, so both
            // must be set for the rest of this batch to go out.
            tagValue = ActualPrintStatus.FileName;
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "Material");
            tagValue = ActualPrintStatus.Material;
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "CustomStrategy");
            tagValue = string.Format("{0}", ActualPrintStatus.CustomStrategy);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "TotalLayers");
            tagValue = string.Format("{0}", ActualPrintStatus.TotalLayers);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "ActualLayer");
            tagValue = string.Format("{0}", ActualPrintStatus.ActualLayer);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "UsedMaterial");
            // Sent as hundredths truncated toward zero: 1.237 gives 123, and null gives 0.
            tagValue = string.Format("{0}", (int)(ActualPrintStatus.UsedMaterial.GetValueOrDefault() * 100));
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "ElapsedTime");
            tagValue = string.Format("{0}", ActualPrintStatus.ElapsedTime);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "TimeToEnd");
            tagValue = string.Format("{0}", ActualPrintStatus.TimeToEnd);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "ProcessStatus");
            // A null ProcessStatus is published as 0.
            tagValue = string.Format("{0}", (int)ActualPrintStatus.ProcessStatus.GetValueOrDefault() );
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "JobTitle");
            tagValue = string.Format("{0}", ActualPrintStatus.JobTitle);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }

        /// <summary>
        /// Publishes the data associated with the last print
        /// </summary>
        private void publishLastPrint()
        {
            string serialNumber = ActualMachineStatus.MachineSerialNumber;
            if (string.IsNullOrEmpty(serialNumber))
                return;

            //Print Status Data
            string tagPrefix = "";
            string tagValue = "";
            // Same fields as the live print status, but under a LastPrint level, for example
            // TELROTIA/SN1/LastPrint/FileName, so the live topics keep their own retained values.
            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "FileName");
            tagValue = ActualPrintStatus.FileName;
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "Material");
            tagValue = ActualPrintStatus.Material;
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "CustomStrategy");
            tagValue = string.Format("{0}", ActualPrintStatus.CustomStrategy);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "TotalLayers");
            tagValue = string.Format("{0}", ActualPrintStatus.TotalLayers);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "ElapsedTime");
            // Uses this class's ElapsedTime, not the print status's, truncated to whole seconds:
            // 90.9 s gives 90.
            tagValue = string.Format("{0}", (int)ElapsedTime.TotalSeconds );
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "UsedMaterial");
            // Same hundredths scaling as the live UsedMaterial topic.
            tagValue = string.Format("{0}", (int)(ActualPrintStatus.UsedMaterial.GetValueOrDefault() * 100));
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

            tagPrefix = string.Format("{0}/{1}/LastPrint/{2}", this.TagPrefix, serialNumber, "JobTitle");
            tagValue = string.Format("{0}", ActualPrintStatus.JobTitle);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }

        /// <summary>
        /// Publishes the log message
        /// </summary>
        private void publishLog()
        {
            string serialNumber = ActualMachineStatus.MachineSerialNumber;
            if (string.IsNullOrEmpty(serialNumber))
                return;

            //Printer Log Data
            string tagPrefix = string.Format("{0}/{1}/{2}", this.TagPrefix, serialNumber, "LogMessage");
            // Formatting turns a null log message into an empty string, so a null still publishes.
            string tagValue = string.Format("{0}", LogMessage);
            publisher.Publish(tagPrefix, Encoding.UTF8.GetBytes(tagValue), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }

        /// <summary>
        /// Checks the connection state for the MQTTBroker client and reconnects if necessary
        /// </summary>
        private void checkConnection()
        {
            TimeSpan delta = DateTime.Now - lastMqqtConnection;
            // Reconnects only when disconnected and more than 60 seconds have passed since the
            // last attempt.
            if (publisher.IsConnected == false && delta.TotalSeconds > this.mqttConnectionTimeOut)
            {
                // Each attempt uses a new GUID client id.
                string clientUID = Guid.NewGuid().ToString();                
                // Stamped before connecting so a failed attempt still waits the full 60 seconds
                // before the next one.
                lastMqqtConnection = DateTime.Now;

                try
                {
                    publisher.Connect(clientUID);
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
