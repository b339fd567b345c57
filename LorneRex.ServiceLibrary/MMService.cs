/*
 * Runs a chat hub in which every session shares one static map from member to callback channel.
 * Subscribe adds the caller and announces it, Unsubscribe removes it and announces the leave, and
 * Say and Whisper push messages through the stored channels. Each push to another client sits in
 * its own try block, so one broken channel does not stop the loop. Members are found by a
 * case-insensitive name scan because Person keys compare by reference. Whisper depends on
 * Subscribe having run earlier in the same session, since only Subscribe sets CurrentPerson.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace LorneRex.ServiceLibrary
{
    public class MMService : IMMService
    {
        #region Public members


        /// <summary>
        /// Returns the members present before this caller joined: with A and B online, C
        /// subscribing gets [A, B], while A and B each receive UserEnter(C). It returns null if
        /// anything outside the per-member notifications throws.
        /// </summary>
        public Person[] Subscribe(Person person) 
        {
            try
            {
                // Get list of connected members.
                List<Person> PersonList = new List<Person>();
                foreach (Person p in MembersList.Keys)
                {
                    PersonList.Add(p);
                }

                // Get client channel
                IServerCallbackToClient channel = OperationContext.Current.GetCallbackChannel<IServerCallbackToClient>();

                // Add to members list if not exists
                if (!MembersList.ContainsKey(person))
                    MembersList.TryAdd(person, channel);
                // Remembered on this service instance so that Whisper can name the sender.
                CurrentPerson = person;

                // Notify members
                foreach (Person p in MembersList.Keys)
                {
                    // Skips the newcomer by a case-sensitive name match, unlike the
                    // case-insensitive lookups below.
                    if(!person.Name.Equals(p.Name))
                    {
                        IServerCallbackToClient clientChannel = null;
                        // If the member was removed after enumeration began, clientChannel stays
                        // null and the call below throws into the empty catch.
                        MembersList.TryGetValue(p, out clientChannel);
                        try
                        {
                            clientChannel.UserEnter(person);
                        }
                        catch
                        {
                            // A member gone without leaving must not keep the others from it.
                        }
                    }
                }

                return PersonList.ToArray();
            }
            catch
            {
                // Reached when, for example, OperationContext.Current is null or person is null,
                // which makes ContainsKey throw.
                return null;
            }
        }

        /// <summary>
        /// Unsubscribe handler called by client.
        /// </summary>
        /// <param name="name">client name</param>
        /// <returns>true or fasle according to the result</returns>
        public bool Unsubscribe(Person person)
        {
            try
            {
                // Remove it from the list
                IServerCallbackToClient channel = OperationContext.Current.GetCallbackChannel<IServerCallbackToClient>();

                // Looks up the stored key by name because the received Person is a different
                // object from the one used as the key.
                Person member = GetPersonObj(person.Name);
                // Removal comes before notifying, so the leaving member gets no UserLeave; an
                // unknown name skips the removal and the result is still true.
                if (member != null)
                    MembersList.TryRemove(member, out _);

                // Notify everyone that this client has left by calling the callback UserLeft().
                foreach (Person p in MembersList.Keys)
                {
                    if (!person.Name.Equals(p.Name))
                    {
                        IServerCallbackToClient clientChannel = null;
                        MembersList.TryGetValue(p, out clientChannel);
                        try
                        {
                            clientChannel.UserLeave(person);
                        }
                        catch
                        {
                            // A member gone without leaving must not keep the others from it.
                        }
                    }
                }

                // Everything is OK, return true
                return true;
            }
            catch
            {
                // Unexpected failure, return false.
                return false;
            }

        }

        /// <summary>
        /// Get a message from user and broadcast it to members.
        /// </summary>
        /// <param name="name">client name</param>
        /// <param name="Msg">message string</param>
        public void Say(Person person, string Msg, MessageType MsgType)
        {
            // Say also initiates a session, so it can run before Subscribe; BroadcastMessage never
            // checks that the sender is a member.
            BroadcastMessage(person, Msg, MsgType);
        }

        public void Whisper(string to, string msg)
        {
            IServerCallbackToClient channel = GetMemberHandler(to);
            if (channel != null)
                channel.ReceiveWhisper(CurrentPerson, msg);
        }

        #endregion

        #region Statics
        /// <summary>
        /// Dictionary of connected members and their callback channels.
        /// </summary>
        static readonly ConcurrentDictionary<Person, IServerCallbackToClient> MembersList = new ConcurrentDictionary<Person, IServerCallbackToClient>();

        /// <summary>
        /// The member who subscribed on this session.
        /// </summary>
        private Person CurrentPerson;

        #endregion

        #region Private helpers methods

        #region broadcast message

        /// <summary>
        /// Broadcasts a message from a writer to everyone else.
        /// </summary>
        /// <param name="name">client name</param>
        /// <param name="Msg">message string</param>
        private void BroadcastMessage(Person person, string Msg, MessageType MsgType)
        {
            // Get list of recievers
            foreach (Person p in MembersList.Keys)
            {
                // With A and B online, A's ChatMessage reaches both A and B, while A's Control
                // message reaches only B.
                bool IsOkSend = true;
                // Except for chat messages, don't send the message back to the sender.
                if (MsgType != MessageType.ChatMessage)
                {
                    if (person.Name.Equals(p.Name))
                        IsOkSend = false;

                }

                if (IsOkSend)
                {
                    // Send message to other members
                    IServerCallbackToClient clientChannel = null;
                    MembersList.TryGetValue(p, out clientChannel);
                    try
                    {
                        clientChannel.Receive(person, Msg, MsgType);
                    }
                    catch
                    {
                        // A member gone without leaving must not keep the others from it.
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Check if a person exists in the chat server
        /// </summary>
        /// <param name="name">person name</param>
        /// <returns>true if person exists, false if not</returns>
        private bool CheckIfPersonExists(string name)
        {
            foreach (Person p in MembersList.Keys)
            {
                // Ordinal and case-insensitive, so "ALPHA" and "alpha" count as the same person.
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true; // Person exists
                }
            }
            return false;    // Person not found
        }

        /// <summary>
        /// Get a reference to a client callback to call
        /// </summary>
        /// <param name="MemberName">client name</param>
        /// <returns></returns>
        private IServerCallbackToClient GetMemberHandler(string MemberName)
        {
            foreach (Person p in MembersList.Keys)
            {
                // Returns the channel of the first case-insensitive name match, or null, in which
                // case Whisper sends nothing.
                if (p.Name.Equals(MemberName, StringComparison.OrdinalIgnoreCase))
                {
                    IServerCallbackToClient channel = null;
                    MembersList.TryGetValue(p, out channel);
                    return channel;
                }
            }
            return null;
        }

        private Person GetPersonObj(string MemberName)
        {
            foreach (Person p in MembersList.Keys)
            {
                if (p.Name.Equals(MemberName, StringComparison.OrdinalIgnoreCase))
                {
                    // Returns the stored key object itself, which TryRemove needs because keys
                    // match by reference.
                    return p;
                }
            }
            return null;
        }

        #endregion
    }
}
