/*
 * Keeps one static active FormBridge and raises Changed whenever a new one is set.
 */
namespace Aperture.NodeGraph.Shell;

public static class ActiveBridgeProvider
{
    public static FormBridge? Current { get; private set; }

    public static event Action<FormBridge>? Changed;

    public static void SetActive(FormBridge bridge)
    {
        // Current is assigned before Changed fires, so handlers reading Current see the new
        // bridge.
        Current = bridge;
        Changed?.Invoke(bridge);
    }
}
