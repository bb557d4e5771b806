namespace CmuInterfaceControl.Messages
{
}
