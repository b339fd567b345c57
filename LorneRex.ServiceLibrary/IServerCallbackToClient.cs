/*
 * Defines the one-way calls the server makes into each connected client, so the server never waits
 * for a client's reply.
 */
using System.ServiceModel;

namespace LorneRex.ServiceLibrary
{
    public interface IServerCallbackToClient
    {
        [OperationContract(IsOneWay = true)]
        void Receive(Person sender, string message, MessageType MsgType);

        [OperationContract(IsOneWay = true)]
        void ReceiveWhisper(Person sender, string message);

        [OperationContract(IsOneWay = true)]
        void UserEnter(Person person);

        [OperationContract(IsOneWay = true)]
        void UserLeave(Person person);

    }
}
