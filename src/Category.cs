namespace BuildStats
{
    // StatsStore keeps one row per category and indexes it by number, and the stats file
    // names them, so the order is that of the file's header and must not change.
    internal enum Category
    {
        Built,
        BuildMaterials,
        CraftMaterials,
        Crafted,
    }
}
