/*
 * Member-less message type whose type alone carries its meaning.
 */
namespace BelbeTec.Models;

public class ShowMainWindowMessage
{
}
