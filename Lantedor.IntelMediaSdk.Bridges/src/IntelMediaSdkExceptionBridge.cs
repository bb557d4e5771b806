/*
 * Defines the exception type raised for media SDK errors, carrying only a message.
 */
using System;

namespace Lantedor.IntelMediaSdk.Bridges
{
  public class IntelMediaSdkExceptionBridge : Exception
  {
    public IntelMediaSdkExceptionBridge(String message) : base(message) {}
  }
}
