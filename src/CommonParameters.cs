/*
 * Plain holder of notification and logging settings, defaulting verbose level to 5.
 */
namespace psadumpagent
{
    public class CommonParameters
    {
        public string m_notificationEMail;
        public string m_notificationFromEMail;
        public string m_notificationSubject;
        public int m_verboseLevel = 5;
        public string m_eventLogSource = "Zalnotor BU";
    }
}
