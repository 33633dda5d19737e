// Stand-in for SQL Server Management Objects (SMO) and the local SQL Server Express instance
// behind it, which can't be had here. The instance keeps its attached databases in the file
// <instance>.databases in the working directory, one database a line: its name, then each of
// its files, separated by '|'. File names are compared without regard to case, as on Windows.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
  public enum AttachOptions { None }

  public class Database
  {
    public string Name { get; internal set; }
  }

  public class DatabaseCollection : List<Database>
  {
    public bool Contains(string name)
    {
      return Exists(database => database.Name == name);
    }
  }

  public class ServerConnection
  {
    internal string InstanceFile;

    public void Connect()
    {
      if (!File.Exists(InstanceFile))
        throw new InvalidOperationException("No SQL Server instance answers for " + InstanceFile);
    }

    public void Disconnect() { }
  }

  public class Server
  {
    public ServerConnection ConnectionContext { get; } = new ServerConnection();

    public Server(string name)
    {
      ConnectionContext.InstanceFile = name.Substring(name.IndexOf('\\') + 1) + ".databases";
    }

    public DatabaseCollection Databases
    {
      get
      {
        DatabaseCollection databases = new DatabaseCollection();
        databases.AddRange(Lines().Select(line => new Database { Name = line.Split('|')[0] }));
        return databases;
      }
    }

    public void DetachDatabase(string name, bool updateStatistics)
    {
      List<string> lines = Lines();
      if (lines.RemoveAll(line => line.Split('|')[0] == name) == 0)
        throw new InvalidOperationException("Database " + name + " is not attached");
      File.WriteAllLines(ConnectionContext.InstanceFile, lines);
    }

    public void AttachDatabase(string name, StringCollection files, AttachOptions options)
    {
      if (Databases.Contains(name))
        throw new InvalidOperationException("Database " + name + " is already attached");
      foreach (string file in files)
        if (!Exists(file)) throw new FileNotFoundException("Database file not found", file);
      File.AppendAllLines(ConnectionContext.InstanceFile, new[] { name + "|" + string.Join("|", files.Cast<string>()) });
    }

    private List<string> Lines()
    {
      return File.ReadAllLines(ConnectionContext.InstanceFile).Where(line => line.Length > 0).ToList();
    }

    private static bool Exists(string file)
    {
      string path = Path.GetFullPath(file);
      return Directory.GetFiles(Path.GetDirectoryName(path))
        .Any(other => string.Equals(other, path, StringComparison.OrdinalIgnoreCase));
    }
  }
}
