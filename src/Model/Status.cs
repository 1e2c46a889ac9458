/*
 * Processing stages, numbered 0 (InProcess) to 4 (Completed) as integers.
 */
namespace ValteTra.StatusAPI.Model;

public enum Status
{
    InProcess,
    JsonReceivedInProcess,
    LinkReceivedInProcess,
    OutputRecivedInProcess,
    Completed
}
