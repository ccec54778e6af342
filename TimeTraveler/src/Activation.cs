using System.Windows.Forms;
namespace TimeTraveler {
    /// <summary>
    /// Public interface to the object that performs all the activations
    /// </summary>
    public interface Activation {
        /// <summary>
        /// Takes the email and product key that are passed to the service's Activate call.
        /// </summary>
        void Activate(string email, string productKey);
        void Deactivate(string email, string productKey);
        void KeyPressed(KeyEventArgs arguments);
    }
}
