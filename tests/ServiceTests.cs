using Xunit;

namespace ServiceLVision.Tests;

public class ServiceTests
{
    const int Interval = 4000;

    [Fact]
    public void StartWritesDefaultIniAndStopIsLogged()
    {
        using var run = new ServiceRun();
        run.Start();
        ServiceRun.Wait(() => File.Exists(run.Ini) && File.ReadAllText(run.Ini).Contains("Interval="));
        run.Stop();
        Assert.Equal(new[] { "[DB]", "Database=SQLEXPRESS", "Server=localhost", @"Path=C:\Program Files\Microsoft SQL Server\MSSQL.1\MSSQL\Data\", "User=sa", "Password=<password>", "Interval=10000" },
            File.ReadAllLines(run.Ini));
        Assert.Matches(@"стартовал\n.* ServiceLVision.ini не найден\n.* ServiceLVision остановлен\n$", run.Log);

        // An ini that is there is read as it is, and kept.
        run.WriteIni(run.Dir, 600000);
        string ini = File.ReadAllText(run.Ini);
        run.Start();
        ServiceRun.Wait(() => run.Log.Split("стартовал").Length == 3);
        run.Stop();
        Assert.Equal(ini, File.ReadAllText(run.Ini));
        Assert.Single(run.Log.Split('\n'), line => line.Contains("не найден"));
    }

    // A run with the stand-in, SETTINGS.PATH_IN at the run's in/ folder, and an ini that points at its data file.
    static ServiceRun Importing(string data = "", int interval = Interval)
    {
        var run = new ServiceRun();
        run.Database($"INSERT INTO SETTINGS (PATH_IN) VALUES ('{run.Dir}in/');\n" + data);
        run.WriteIni(run.Dir, interval);
        return run;
    }

    [Fact]
    public void ImportsEachKindOfOrderFile()
    {
        // Ticks far shorter than a scan, which must not overlap it; more lines than SQL Server's 2100 parameters take.
        using var run = Importing(interval: 100);
        var lines = Enumerable.Range(1, 1100).Select(n => "K" + n + "|" + n);
        run.WriteOrder("a.rno", new[] { "R-1|ООО Ромашка|C1|r1|2026-12-01|r2|r3|r4" }.Concat(lines).ToArray());
        run.WriteOrder("b.pro", "P-1|ЗАО Берёзка|C2|p1|2026-12-02", "X|1");
        run.WriteOrder("c.rro", "RR-1|ИП Иванов|C3|q1|2026-12-03|q2", "X|2");
        run.WriteOrder("d.sfo", "S-1|ОАО Восток|C4|s1|2026-12-04", "X|3");
        run.WriteOrder("Ready.txt");
        run.Start();
        ServiceRun.Wait(() => !File.Exists(run.Dir + "in/Ready.txt"));

        Assert.Empty(Directory.GetFiles(run.Dir + "in"));
        Assert.Equal(new[]
        {
            "R-1|ООО Ромашка|C1|r1|2026-12-01 00:00:00|r2|r3|r4|0",
            "P-1|ЗАО Берёзка|C2|p1|2026-12-02 00:00:00||||1",
            "RR-1|ИП Иванов|C3|q1|2026-12-03 00:00:00|q2|||2",
            "S-1|ОАО Восток|C4|s1|2026-12-04 00:00:00||||3",
        }, run.Rows("SELECT INVOICE, CUSTOMER, ID_CUSTOMER, P1, DATE, P2, P3, P4, TYPE FROM ORDERS ORDER BY TYPE"));
        Assert.Equal(new[] { "R-1|1100|605550", "P-1|1|1", "RR-1|1|2", "S-1|1|3" },
            run.Rows("SELECT INVOICE, COUNT(*), SUM(c.COUNT) FROM ORDERS o JOIN ORDERS_COMM c ON c.ID_ORDERS = o.ID GROUP BY o.ID ORDER BY o.TYPE"));
    }

    [Fact]
    public void ImportRules()
    {
        using var run = Importing("INSERT INTO COMM (ID, T1, Weight) VALUES ('A', 1, 2.5);\nINSERT INTO COMM (ID, T1, Weight) VALUES ('B', 0, 2);\n" +
            "INSERT INTO ORDERS (INVOICE, STATE) VALUES ('OPEN', NULL);\nINSERT INTO ORDERS (INVOICE, STATE) VALUES ('DONE', 4);");
        run.WriteOrder("new.rno", "NEW|Клиент|C|p|2026-12-01", "A|9", "B|7", "Z|5");
        run.WriteOrder("open.pro", "OPEN|Клиент|C|p|2026-12-01", "A|1");
        run.WriteOrder("done.rro", "DONE|Клиент|C|p|2026-12-01", "A|1");
        run.WriteOrder("short.sfo", "SHORT|Клиент|C|p");
        run.WriteOrder("blank.sfo", "BLANK|Клиент|C|p|2026-12-01", "");
        run.WriteOrder("other.txt", "OTHER|Клиент|C|p|2026-12-01");
        run.WriteOrder("Ready.txt");
        run.Start();
        ServiceRun.Wait(() => !File.Exists(run.Dir + "in/Ready.txt"));

        // T1 != 0 stores round(quantity / Weight); T1 = 0 or a code not in COMM, the quantity as written.
        Assert.Equal(new[] { "A|4", "B|7", "Z|5" }, run.Rows("SELECT CODE, COUNT FROM ORDERS_COMM c JOIN ORDERS o ON c.ID_ORDERS = o.ID WHERE INVOICE = 'NEW' ORDER BY CODE"));
        // An open invoice (STATE below 4, NULL counting as 0) deletes its file and adds no order, with no error; a closed one is imported.
        Assert.DoesNotContain("Ошибка", run.Log);
        Assert.Equal(new[] { "BLANK|1", "DONE|2", "NEW|1", "OPEN|1" }, run.Rows("SELECT INVOICE, COUNT(*) FROM ORDERS GROUP BY INVOICE ORDER BY INVOICE"));
        // A short header, or another extension, leaves the file where it is.
        Assert.Equal(new[] { "other.txt", "short.sfo" }, Directory.GetFiles(run.Dir + "in").Select(Path.GetFileName).Order());

        // Without Ready.txt nothing is imported.
        run.WriteOrder("late.rno", "LATE|Клиент|C|p|2026-12-01");
        Thread.Sleep(2 * Interval);
        Assert.True(File.Exists(run.Dir + "in/late.rno"));
        Assert.Empty(run.Rows("SELECT * FROM ORDERS WHERE INVOICE = 'LATE'"));
    }

    [Fact]
    public void ScanErrorsAreLogged()
    {
        using var run = Importing("INSERT INTO COMM (ID, T1, Weight) VALUES ('A', 1, 2.5);");
        run.Start();
        ServiceRun.Wait(() => run.Log.Contains(" Не найдена папка " + run.Dir + "in/"));

        // A file that fails partway is logged and leaves no order behind; it stays, and so does Ready.txt, while the rest go in.
        run.WriteOrder("bad.rno", "BAD|Клиент|C|p|2026-12-01", "A|5", "A|x");
        run.WriteOrder("good.pro", "GOOD|Клиент|C|p|2026-12-01", "A|5");
        run.WriteOrder("Ready.txt");
        ServiceRun.Wait(() => run.Log.Split(" Ошибка при работе с файломbad.rno").Length >= 3);
        run.Stop();
        Assert.Equal(new[] { "GOOD" }, run.Rows("SELECT INVOICE FROM ORDERS"));
        Assert.Equal(new[] { "Ready.txt", "bad.rno" }, Directory.GetFiles(run.Dir + "in").Select(Path.GetFileName).Order(StringComparer.Ordinal));

        run.WriteIni(run.Dir + "nowhere/", Interval);
        run.Start();
        ServiceRun.Wait(() => run.Log.Contains(" Ошибка подключения к базе данных"));
    }
}
