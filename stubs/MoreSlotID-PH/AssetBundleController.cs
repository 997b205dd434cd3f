// Stand-in for the extension library that the patcher merges into the game; the real one is
// not in this repository. It holds only the marker field that Patch.Mod looks for.
public class AssetBundleController
{
    public int MSlotId11;
}
