/*
 * Defines three Entity Framework Core contexts over the same six entity sets; they differ in which
 * database they reach and in how the time and date columns of RequestAndStatistics are stored.
 * ApplicationDbContext picks SQLite or SQL Server from a setting, ApplicationDbContextLocal always
 * uses a SQLite file, and ApplicationDbContextRemote always uses SQL Server with credentials taken
 * from settings. OnConfiguring runs when a context instance is first used, so the provider,
 * connection and retry policy are fixed for each instance. OnModelCreating declares triggers on
 * three tables and registers value converters: the SQL Server mappings turn TimeOnly into TimeSpan
 * and DateOnly into DateTime, while the SQLite mapping of the local context stores both as
 * formatted text.
 */
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.Data.Sqlite;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;


namespace RALRENOR.Backend.Database;



/// <summary>
/// Its SQLite branch keeps the SQL Server style converters, so the same model works against either
/// provider depending on Setting.useLocalDb.
/// </summary>
public class ApplicationDbContext : DbContext
{
    public DbSet<HistoData> HistoData { get; set; }

    public DbSet<RequestAndStatistics> RequestAndStatistics { get; set; }
    public DbSet<InstDesc> InstDesc { get; set; }
    public DbSet<DatabaseVol> DatabaseVol { get; set; }

    public DbSet<NotSubbedAccount> NotSubbedAccount { get; set; }

    public DbSet<MissedInstDesc> MissedInstDescs { get; set; }


    /// <summary>
    /// Each new context instance runs this again, so each instance on the SQLite path opens its own
    /// connection.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {

        // Credentials.dbConnectionString serves as a SQLite file path in this branch and as a full
        // SQL Server connection string in the other, so its value must suit whichever branch the
        // setting selects.
        if (Setting.useLocalDb)
        {

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = Credentials.dbConnectionString
            };
            string connectionStr = builder.ToString();
            var connection = new SqliteConnection(connectionStr);
            // The connection is opened here and handed to EF, so it stays open for the life of
            // this context; EF owns it and disposes it with the context.
            connection.Open();
            optionsBuilder.UseSqlite(connection, contextOwnsConnection: true);
        }
        else
            optionsBuilder.UseSqlServer(Credentials.dbConnectionString, sqlOptions =>
            {
                // With errorNumbersToAdd null, only the provider's default transient SQL errors
                // are retried, up to three times, with delays capped at 30 seconds; a retrying
                // strategy makes EF reject user-started transactions unless they run inside the
                // execution strategy.
                sqlOptions.EnableRetryOnFailure(maxRetryCount: 3,
                                                maxRetryDelay: TimeSpan.FromSeconds(30),
                                                errorNumbersToAdd: null);

                // Timeout is in seconds and applies to every command this context sends.
                sqlOptions.CommandTimeout(60);
            });

    }




    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        // A second HistoData row with the same bar time, identifier, data type and bar size fails
        // at SaveChanges with a constraint violation; only this context declares the index, so
        // migrations built from the other two models do not create it.
        modelBuilder.Entity<HistoData>()
        .HasIndex(e => new { e.BarDateTime, e.Identifier, e.DataType, e.BarSize })
        .IsUnique();

        // Declaring a trigger tells EF that the table has one, so it generates save statements
        // that work on triggered tables; only the presence of a trigger matters, not the name.
        modelBuilder.Entity<HistoData>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        modelBuilder.Entity<RequestAndStatistics>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        modelBuilder.Entity<NotSubbedAccount>().ToTable(tb => tb.HasTrigger("SomeTrigger"));


        //using TimeSpan for TimeOnly for SQL server.
        //https://github.com/dotnet/efcore/pull/25603

        modelBuilder
            .Entity<RequestAndStatistics>()
            .Property(x => x.EndTime).HasConversion(
            v => v.HasValue ? new TimeSpan(0, v.Value.Hour, v.Value.Minute, v.Value.Second) : (TimeSpan?)null,
            v => v == null ? (TimeOnly?)null : new TimeOnly(v.Value.Hours, v.Value.Minutes, v.Value.Seconds));

        // Like EndTime, any fractional second is dropped, so 14:05:30.750 is stored as 14:05:30
        // and read back as 14:05:30.
        modelBuilder
            .Entity<RequestAndStatistics>().Property(x => x.StartTime).HasConversion(
            v => v.HasValue ? new TimeSpan(0, v.Value.Hour, v.Value.Minute, v.Value.Second) : (TimeSpan?)null,
            v => v == null ? (TimeOnly?)null : new TimeOnly(v.Value.Hours, v.Value.Minutes, v.Value.Seconds));


        //using DateTime for DateOnly for SQL server...
        //https://github.com/dotnet/efcore/pull/19499:

        modelBuilder
            .Entity<RequestAndStatistics>().Property(x => x.LTD).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));

        // A date is written as that day at 00:00:00 and read back by taking only the date part, so
        // any time stored in the column is ignored on read.
        modelBuilder
            .Entity<RequestAndStatistics>().Property(x => x.ToDate).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));

        modelBuilder
            .Entity<RequestAndStatistics>().Property(x => x.FromDate).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));

    }
}





/// <summary>
/// Uses Setting.localDbAddress rather than the shared credential string, and stores times and dates
/// as text instead of TimeSpan and DateTime.
/// </summary>
public class ApplicationDbContextLocal : DbContext
{
    public DbSet<HistoData> HistoData { get; set; }

    public DbSet<RequestAndStatistics> RequestAndStatistics { get; set; }
    public DbSet<InstDesc> InstDesc { get; set; }
    public DbSet<DatabaseVol> DatabaseVol { get; set; }

    public DbSet<NotSubbedAccount> NotSubbedAccount { get; set; }

    public DbSet<MissedInstDesc> MissedInstDescs { get; set; }


    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Setting.localDbAddress
        };
        string connectionStr = builder.ToString();
        var connection = new SqliteConnection(connectionStr);
        // Opened before it is handed to EF, so EF leaves it open for the life of the context and
        // disposes it with the context.
        connection.Open();
        optionsBuilder.UseSqlite(connection, contextOwnsConnection: true);
        
    }




    /// <summary>
    /// The HistoData unique index is not declared here.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        
        modelBuilder.Entity<HistoData>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        modelBuilder.Entity<RequestAndStatistics>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        modelBuilder.Entity<NotSubbedAccount>().ToTable(tb => tb.HasTrigger("SomeTrigger"));





        // Times become 24-hour text without fractions, so 09:07:05.400 is stored as "09:07:05";
        // reading goes through Convertor.String2Time.
        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.EndTime).HasConversion(
            v => v.HasValue ? v.Value.ToString("HH:mm:ss") : null,
            v => v == null ? (TimeOnly?)null : Convertor.String2Time(v));


        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.StartTime).HasConversion(v => v.HasValue ? v.Value.ToString("HH:mm:ss") : null, v => v == null ? (TimeOnly?)null : Convertor.String2Time(v));


        
        // The fixed-width "yyyy-MM-dd" form keeps text comparisons in date order.
        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.LTD).HasConversion(
            v => v.HasValue ? v.Value.ToString("yyyy-MM-dd") : null, v => v == null ? (DateOnly?)null : Convertor.String2Date(v));


        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.ToDate).HasConversion(v => v.HasValue ? v.Value.ToString("yyyy-MM-dd") : null, v => v == null ? (DateOnly?)null : Convertor.String2Date(v));


        // FromDate uses a different text form than LTD and ToDate: the date plus a time of
        // 00:00:00. ParseExact requires exactly that layout, so a stored value of date alone
        // throws FormatException on read.
        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.FromDate).HasConversion(v => v.HasValue ? v.Value.ToDateTime(new TimeOnly(0, 0)).ToString("yyyy-MM-dd HH:mm:ss") : null, v => v == null ? (DateOnly?)null : DateOnly.FromDateTime(DateTime.ParseExact((string)v, "yyyy-MM-dd HH:mm:ss", null)));

    }
}



/// <summary>
/// Exposes the not-subscribed set as NotSubbedAccounts, while the other two contexts call it
/// NotSubbedAccount, so code cannot switch between contexts without renaming.
/// </summary>
public class ApplicationDbContextRemote : DbContext
{
    public DbSet<HistoData> HistoData { get; set; }

    public DbSet<RequestAndStatistics> RequestAndStatistics { get; set; }
    public DbSet<InstDesc> InstDesc { get; set; }
    public DbSet<DatabaseVol> DatabaseVol { get; set; }

    public DbSet<NotSubbedAccount> NotSubbedAccounts { get; set; }

    public DbSet<MissedInstDesc> MissedInstDescs { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The connection string is rebuilt from the remote user name and password settings each
        // time a context instance is configured.
        string connectionString = DbUtil.makeConnectionString(Setting.remoteDbUserName, Setting.remoteDbPassword);
        optionsBuilder.UseSqlServer(connectionString, sqlOptions =>
        {
            sqlOptions.EnableRetryOnFailure(maxRetryCount: 3, maxRetryDelay: TimeSpan.FromSeconds(30),
                                            errorNumbersToAdd: null);
            sqlOptions.CommandTimeout(60);
        });

    }




    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        //Using TimeSpan for TimeOnly for SQL server.
        //https://github.com/dotnet/efcore/pull/25603

        modelBuilder.Entity<HistoData>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        // These declarations match the other two contexts, so save behavior on these tables is the
        // same whichever context writes them.
        modelBuilder.Entity<RequestAndStatistics>().ToTable(tb => tb.HasTrigger("SomeTrigger"));
        modelBuilder.Entity<NotSubbedAccount>().ToTable(tb => tb.HasTrigger("SomeTrigger"));


        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.EndTime).HasConversion(
            v => v.HasValue ? new TimeSpan(0, v.Value.Hour, v.Value.Minute, v.Value.Second) : (TimeSpan?)null,
            v => v == null ? (TimeOnly?)null : new TimeOnly(v.Value.Hours, v.Value.Minutes, v.Value.Seconds));


        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.StartTime).HasConversion(
            v => v.HasValue ? new TimeSpan(0, v.Value.Hour, v.Value.Minute, v.Value.Second) : (TimeSpan?)null,
            v => v == null ? (TimeOnly?)null : new TimeOnly(v.Value.Hours, v.Value.Minutes, v.Value.Seconds));


        //using DateTime for DateOnly for SQL server...
        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.LTD).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));


        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.ToDate).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));


        // The converters match those in ApplicationDbContext, so both contexts read and write the
        // same column types on SQL Server.
        modelBuilder.Entity<RequestAndStatistics>().Property(x => x.FromDate).HasConversion(
            v => v == null ? (DateTime?)null : v.Value.ToDateTime(new TimeOnly(0, 0)),
            v => v == null ? (DateOnly?)null : DateOnly.FromDateTime((DateTime)v));
    }
}
