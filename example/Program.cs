// Stands in for the SQL Server host: it sets up the context database, then converts each
// argument to MLString, stores it and loads it back as a table column does, and prints it.
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        // The in-memory context database lives only while a connection to it is open.
        using (SqlConnection context = new SqlConnection("context connection=true"))
        {
            context.Open();
            SqlCommand deploy = context.CreateCommand();
            deploy.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MetaModel.sql"));
            deploy.ExecuteNonQuery();

            foreach (string arg in args)
            {
                MemoryStream column = new MemoryStream();
                MLString.Parse(new SqlString(arg)).Write(new BinaryWriter(column));
                column.Position = 0;
                MLString loaded = new MLString();
                loaded.Read(new BinaryReader(column));
                Console.WriteLine(loaded.ToString());
                foreach (string language in MLString.SystemLanguages)
                {
                    Console.WriteLine(language + ": " + loaded.GetLang(language));
                }
            }
        }
    }
}
