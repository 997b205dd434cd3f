// Stand-in for the game's own Assembly-CSharp.dll: the two types that Patch.Mod reads.
public class AssetBundleController
{
}

class CustomDataSetupLoader<T>
{
}
