using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;
using System;

namespace SoldeNia.Core.Desktop.Models
{
    /// <summary>
    /// Represents a listenable port
    /// </summary>
    public class ListenPort : ObservableObject
    {
        //--------------------------------------------------------------//
        //                       Constructors
        //--------------------------------------------------------------//
        bool listen;
        #region PUBLIC

        /// <summary>
        /// Creates an instance of a ListenPort
        /// </summary>
        /// <param name="communicator"></param>
        public ListenPort(ICommunicator communicator)
        {
            // The communicator is fixed for the life of this object and only the listen flag
            // changes.
            Communicator = communicator;
        }

        #endregion

        //--------------------------------------------------------------//
        //                          Properties
        //--------------------------------------------------------------//

        #region Communicator 
        /// <summary>
        /// the communication port associated with the UI
        /// </summary>
        public ICommunicator Communicator { get; }
        #endregion

        #region PUBLIC
        /// <summary>
        /// Gets or sets a value indicating whether the port is listening.
        /// </summary>
        public bool Listen
        {
            get { return listen; }
            set
            {
                // The event is raised only when the value differs, so setting the same value twice
                // gives one notification.
                if ( Set(ref listen, value) )
                    ListenChanged?.Invoke( this, value );
            }
        }
        #endregion

        //--------------------------------------------------------------//
        //                          Events
        //--------------------------------------------------------------//
        public event EventHandler<bool> ListenChanged;
    }
}
