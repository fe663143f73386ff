using System.IO;
using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Database;

public partial class DatabaseWindow : ThemedWindow
{
    private readonly DatabaseManager _db;

    public DatabaseWindow(DatabaseManager db)
    {
        InitializeComponent();
        _db = db;

        var fileName = Path.GetFileNameWithoutExtension(db.FilePath);
        Title = $"{db.DbName} — MUD Database";
        // With no database name, only the file name is shown, so the header never starts with a
        // separator.
        TitleBlock.Text = string.IsNullOrEmpty(db.DbName)
            ? fileName
            : $"{db.DbName}  ·  {db.MudType}  ·  {fileName}";

        EquipTab.Initialize(db);
        MobTab.Initialize(db);
        QuestTab.Initialize(db);

        // The window owns the manager it was given and disposes it on close. It is a viewer: the
        // current database (the Character window's) is a manager of its own, which this one never
        // becomes, so closing the viewer leaves it open.
        Closed += (_, _) => db.Dispose();
    }
}
