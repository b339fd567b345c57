/*
 * Defines the session-bound chat contract: clients send and whisper one-way, while Subscribe and
 * Unsubscribe wait for a result, and the server replies through the IServerCallbackToClient duplex
 * channel.
 */
using System.ServiceModel;

namespace LorneRex.ServiceLibrary
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServerCallbackToClient))]
    public interface IMMService
    {
        [OperationContract(IsOneWay = true, IsInitiating = true, IsTerminating = false)]
        void Say(Person person, string msg, MessageType MsgType);

        [OperationContract(IsOneWay = true, IsInitiating = false, IsTerminating = false)]
        void Whisper(string to, string msg);

        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        Person[] Subscribe(Person name);

        /// <summary>
        /// Terminating, so the session closes after this call and no later operation can use it.
        /// </summary>
        [OperationContract(IsOneWay = false, IsInitiating = false, IsTerminating = true)]
        bool Unsubscribe(Person name);
    }
}
