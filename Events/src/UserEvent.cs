/*
 * Defines an event for a machine name change and an event for validating a user.
 */
namespace Events
{
    public class MachineNameChanged : Event
    {
        public string MachineName { get; set; }
    }

    public class ValidateUserEvent : Event
    {
        /// <summary>
        /// Parameters are stored positionally; swapping the two hash arguments still compiles but
        /// puts each hash in the other property.
        /// </summary>
        public ValidateUserEvent(string username, string passwordHash, string passwordHash2)
        {
            ValidationUsername = username;
            ValidationPasswordHash = passwordHash;
            ValidationPasswordHash2 = passwordHash2;
        }

        public string ValidationUsername { get; set; }

        public string ValidationPasswordHash { get; set; }

        public string ValidationPasswordHash2 { get; set; }
    }
}
