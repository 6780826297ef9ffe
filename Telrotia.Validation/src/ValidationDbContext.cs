/*
 * Sets up an Entity Framework Core context backed by a SQLite file that lives in a folder next to
 * the running assembly. The folder is created on demand, and the file name comes from AppState.
 * OnModelCreating registers seven entity types from the DB namespace.
 */
using Telrotia.Validation;

internal sealed class ValidationDbContext : global::Microsoft.EntityFrameworkCore.DbContext {
    
    public ValidationDbContext() {
    }
    
    protected override void OnConfiguring(global::Microsoft.EntityFrameworkCore.DbContextOptionsBuilder optionsBuilder) {
        string dataDirectory;
        // CodeBase is a URI; UriBuilder and UnescapeDataString turn it into a local path, undoing
        // escapes such as %20 for spaces.
        string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
        System.UriBuilder uri = new System.UriBuilder(codeBase);
        string path = System.Uri.UnescapeDataString(uri.Path);
        string directory = System.IO.Path.GetDirectoryName(path);
        dataDirectory = (directory + StringDecoder.Decode(-1984860038));
        // Creates the folder on first use, so that SQLite can create the database file inside it.
        if ((System.IO.Directory.Exists(dataDirectory) == false)) {
            System.IO.Directory.CreateDirectory(dataDirectory);
        }
        // Joins a decoded prefix, the data folder, a decoded separator and the database file name
        // from AppState.
        string connectionString = (StringDecoder.Decode(-1984860148) + (dataDirectory + (StringDecoder.Decode(-1984860129) + AppState.GetInstance().DatabaseFile())));
        global::Microsoft.EntityFrameworkCore.SqliteDbContextOptionsBuilderExtensions.UseSqlite(optionsBuilder, connectionString, null);
    }

    protected override void OnModelCreating(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) {
        // Each Entity call adds the type to the model, giving it a table that Set<T> can reach.
        modelBuilder.Entity<global::Telrotia.Validation.DB.Material>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.Consumable>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.Operation>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.TimeStamp>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.UserData>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.ConsumableType>();
        modelBuilder.Entity<global::Telrotia.Validation.DB.OfflineData>();
    }
}
