/*
 * Translates WPF message box enums into the uDTM.DataTypes message button and message type values,
 * and translates the returned result back into a WPF result. Each conversion starts from a
 * fallback that any unmatched input keeps: OK buttons, information type and Cancel result.
 * ShowMessageBox in UIDeviceModel uses all three, converting outward before showing the dialog and
 * inward after it.
 */
using uDTM.DataTypes;
using WinMsgBoxButton = System.Windows.MessageBoxButton;
using WinMsgBoxImage = System.Windows.MessageBoxImage;
using WinMsgBoxResult = System.Windows.MessageBoxResult;

namespace BRADETO.Ui
{
    static class Extensions
    {
        /// <summary>
        /// Maps each WPF button set to the FDT set with the same buttons; for example, YesNoCancel
        /// gives ButtonYesNoCancel.
        /// </summary>
        public static MessageButtons ConvertToFdtMessageButtons(this WinMsgBoxButton winMsgBoxBtn)
        {
            MessageButtons msgButton = MessageButtons.ButtonOk;

            switch (winMsgBoxBtn)
            {
                case WinMsgBoxButton.OK:
                    msgButton = MessageButtons.ButtonOk;
                    break;

                case WinMsgBoxButton.OKCancel:
                    msgButton = MessageButtons.ButtonOkCancel;
                    break;

                case WinMsgBoxButton.YesNo:
                    msgButton = MessageButtons.ButtonYesNo;
                    break;

                case WinMsgBoxButton.YesNoCancel:
                    msgButton = MessageButtons.ButtonYesNoCancel;
                    break;

                // Values outside the four handled cases keep the ButtonOk fallback.
                default:
                    break;
            }

            return msgButton;
        }

        /// <summary>
        /// Exclamation gives warning, Hand gives error, Question gives question and Asterisk gives
        /// information. WPF's Warning, Error, Stop and Information share their numeric values with
        /// Exclamation, Hand, Hand and Asterisk, so they fall into the same cases.
        /// </summary>
        public static MessageType ConvertToFdtMessageType(this WinMsgBoxImage winMsgBoxType)
        {
            MessageType messageType = MessageType.MessageInformation;

            switch (winMsgBoxType)
            {
                case WinMsgBoxImage.Exclamation:
                    messageType = MessageType.MessageWarning;
                    break;

                case WinMsgBoxImage.Asterisk:
                    messageType = MessageType.MessageInformation;
                    break;

                case WinMsgBoxImage.Question:
                    messageType = MessageType.MessageQuestion;
                    break;

                case WinMsgBoxImage.Hand:
                    messageType = MessageType.MessageError;
                    break;

                // None, and any value not covered above, stays at information.
                default:
                    break;
            }

            return messageType;
        }

        /// <summary>
        /// Only Cancel, No and Yes have their own cases. Every other ResultMessage, undefined
        /// included, becomes Cancel, so this mapping never yields OK.
        /// </summary>
        public static WinMsgBoxResult ConvertToWinMsgBoxResult(this ResultMessage fdtMsgBoxResult)
        {
            WinMsgBoxResult winResult = WinMsgBoxResult.Cancel;

            switch (fdtMsgBoxResult)
            {
                case ResultMessage.ResultButtonCancel:
                    winResult = WinMsgBoxResult.Cancel;
                    break;

                case ResultMessage.ResultButtonNo:
                    winResult = WinMsgBoxResult.No;
                    break;

                case ResultMessage.ResultButtonYes:
                    winResult = WinMsgBoxResult.Yes;
                    break;

                default:
                    break;
            }

            return winResult;
        }
    }
}
