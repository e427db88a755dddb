using System.Threading.Tasks;
using static Draveza.Board.ProtocolTypes;

namespace Draveza.Board
{
    public interface IDravezaBoardProtocol
    {
        event ProtocolLogHandler OnLog;
        event OnNotificationHandler OnNotification;

        /// <summary>
        /// Niveau de logging des informations remontées par ProtocolLogHandler;
        /// </summary>
        LogLevel LoggingLevel { get; set; }

        /// <summary>
        /// Fermeture du protocol
        /// </summary>
        /// <returns></returns>
        Task<bool> Close();


        /// <summary>
        /// Returns true only for a positive ack within 5 s. An Id of 0 is replaced.
        /// </summary>
        Task<bool> SendFrame(Frame frame);


        /// <summary>
        /// waitAnswerTimeOut is in milliseconds and counts after the ack. The frame Id is always
        /// replaced.
        /// </summary>
        Task<(bool, byte[])> SendFrameWithAnswer(Frame frame, int waitAnswerTimeOut);
    }
}
