/*
 * An event that carries one SettingsInfo snapshot as its payload.
 */
namespace Events
{
    public class SettingsEvent : Event
    {
        public SettingsInfo Settings { get; set; }
    }
}
