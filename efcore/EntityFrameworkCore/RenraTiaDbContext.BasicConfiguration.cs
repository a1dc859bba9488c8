/*
 * Dictionary tables.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.BasicConfiguration;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    /// <summary>
    /// Unless a mapping names them, these map to AppSysDictTypes and AppSysDictDatas by the
    /// context's prefix-plus-plural rule.
    /// </summary>
    public DbSet<SysDictType> SysDictTypes { get; set; } = null!;
    public DbSet<SysDictData> SysDictDatas { get; set; } = null!;
}
