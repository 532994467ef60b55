/*
 * A numbered chat command mode, from sending a macro to cancelling a chat.
 */
namespace IrSdk
{
    public enum ChatCommandMode { Macro = 0, BeginChat = 1, Reply = 2, Cancel = 3 }
}
