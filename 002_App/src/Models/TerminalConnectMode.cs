/*
 * Picks whether the terminal connects with or without MQ; AppService uses WithMq.
 */
namespace App.Models
{
    public enum TerminalConnectMode
    {
        WithoutMq,
        WithMq
    }
}
