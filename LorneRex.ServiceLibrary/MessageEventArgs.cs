/*
 * Carries one message, its sender and its kind as serializable event data, with every field a data
 * member.
 */
using System;
using System.Runtime.Serialization;

namespace LorneRex.ServiceLibrary
{
    [DataContract]
    public class MessageEventArgs : EventArgs
    {
        [DataMember]
        public MessageType msgType;
        [DataMember]
        public Person person;
        [DataMember]
        public string message;
    }
}
