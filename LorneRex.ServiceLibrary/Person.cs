/*
 * Represents a chat member sent over the wire by its ImageURL and Name, and raises PropertyChanged
 * when either property is set.
 */
using System.Runtime.Serialization;

namespace LorneRex.ServiceLibrary
{
    [DataContract]
    public class Person : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private string imageURL;
        private string name;

        public Person()
        {
        }

        /// <summary>
        /// Assigns the fields directly, so building a Person raises no PropertyChanged.
        /// </summary>
        public Person(string imageURL, string name)
        {
            this.imageURL = imageURL;
            this.name = name;
        }

        [DataMember]
        public string ImageURL
        {
            get { return imageURL; }
            set 
            { 
                imageURL = value;
                OnPropertyChanged("ImageURL");
            }
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set 
            { 
                name = value;
                OnPropertyChanged("Name");
            }
        }

        protected void OnPropertyChanged(string propValue)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot leave a null invocation.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propValue));
            }
        }
    }
}
