using System;
using log4net;

namespace Logger
{
    /// <summary>
    /// Writes the errors that a class catches to log4net, under a logger named after the class,
    /// so that the host's log4net configuration receives them.
    /// </summary>
    public class ExceptionLogger
    {
        private ILog m_objLog;

        public ExceptionLogger(string p_strClassName)
        {
            m_objLog = LogManager.GetLogger(p_strClassName);
        }

        public void LogError(string p_strClassName, string p_strMethodName, string p_strMessage)
        {
            try
            {
                m_objLog.Error(p_strClassName + "->" + p_strMethodName + " :: " + p_strMessage);
            }
            catch (Exception)
            {
            }
        }
    }
}
