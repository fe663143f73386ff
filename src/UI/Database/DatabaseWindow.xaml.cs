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

        // Set global reference immediately, and re-assert it whenever the window is activated.
        DatabaseManager.SetCurrent(db);
        // With several database windows open, the one last activated becomes the current database.
        Activated += (_, _) => DatabaseManager.SetCurrent(db);

        // The window owns the manager it was given and disposes it on close.
        Closed += (_, _) => db.Dispose();
    }
}
