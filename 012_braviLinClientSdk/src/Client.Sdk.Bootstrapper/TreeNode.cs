/// <summary>
/// Binary tree node whose leaves carry a ushort value; NodePair holds two nodes.
/// </summary>
sealed class TreeNode {
    internal bool IsLeaf;
    internal ushort Value;
    internal TreeNode Left;
    internal TreeNode Right;
}

sealed class NodePair {
    internal TreeNode First;
    internal TreeNode Second;
}
