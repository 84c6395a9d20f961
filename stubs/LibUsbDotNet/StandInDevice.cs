// Part of the stand-in for the LibUsbDotNet 2.2 API: the device side of the stand-in USB stack.
// A device is plugged in and out by a call, as a cable would be; the stack hands it each packet
// written to it and gives the host back the packets it answers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace LibUsbDotNet.StandIn
{
    public abstract class StandInDevice
    {
        private static readonly List<StandInDevice> plugged = new List<StandInDevice>();
        private readonly Queue<byte[]> answers = new Queue<byte[]>();

        protected StandInDevice(int vid, int pid, string serial)
        {
            Vid = vid;
            Pid = pid;
            Serial = serial;
        }

        public int Vid { get; }
        public int Pid { get; }
        public string Serial { get; }

        internal event Action Answered;

        internal bool IsPlugged
        {
            get { lock (plugged) { return plugged.Contains(this); } }
        }

        internal static List<StandInDevice> Plugged()
        {
            lock (plugged)
            {
                return new List<StandInDevice>(plugged);
            }
        }

        public void Plug()
        {
            lock (plugged)
            {
                if (!plugged.Contains(this))
                {
                    plugged.Add(this);
                }
            }
        }

        public void Unplug()
        {
            lock (plugged)
            {
                plugged.Remove(this);
            }
        }

        /// <summary>
        /// Takes one packet that the host wrote to the device.
        /// </summary>
        protected internal abstract void Receive(byte[] packet);

        /// <summary>
        /// Sends a packet back to the host.
        /// </summary>
        protected void Answer(byte[] packet)
        {
            lock (answers)
            {
                answers.Enqueue(packet);
                Monitor.PulseAll(answers);
            }
            Answered?.Invoke();
        }

        internal byte[] TakeAnswer(int timeout)
        {
            lock (answers)
            {
                if (answers.Count == 0)
                {
                    Monitor.Wait(answers, timeout);
                }
                return answers.Count > 0 ? answers.Dequeue() : null;
            }
        }
    }
}
