/*
 * Uploads converted orders with RENRATIA2INTEX into the XML-file database built by Db, then reads
 * that file back to count rows. Each Db constructor deletes any file left over from an earlier
 * run. The first test checks that uploading the same job again replaces its rows instead of adding
 * to them. The second checks that Delete removes one order from every table and leaves another
 * order alone.
 */
using System.Data;
using Xunit;

namespace RENRATIA.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// A converted job: the header of order AB-lfd, two positions, and per position one fabric
        /// cover row and two routing steps.
        /// </summary>
        static DataSet Job(string lfd)
        {
            var job = new DataSet();
            Db.Row(job, "ABKOPF", "ABKMANDANT ABKAUFKRS ABKAUFLFD", "00", "AB", lfd);
            foreach (string pos in new[] { "1", "2" })
            {
                Db.Row(job, "ABPOS", "ABPMANDANT ABPAUFKRS ABPAUFLFD ABPAUFPOS ABPART", "00", "AB", lfd, pos, "TS1001");
                Db.Row(job, "WDECK", "WDMANDANT WDAUFKRS WDAUFLFD WDAUFPOS WDPOS WDART", "00", "AB", lfd, pos, "010", "JERSEY180");
                Db.Row(job, "ABFOLGE", "ABFMANDANT ABFAUFKRS ABFAUFLFD ABFAUFPOS ABFAFOLGE", "00", "AB", lfd, pos, "010");
                Db.Row(job, "ABFOLGE", "ABFMANDANT ABFAUFKRS ABFAUFLFD ABFAUFPOS ABFAFOLGE", "00", "AB", lfd, pos, "020");
            }
            // This table uses MANDANT KRS LFD as its key and holds one row per order, not one per
            // position.
            Db.Row(job, "ICC_ABPOSFS", "MANDANT KRS LFD FARBE S", "00", "AB", lfd, "BLUE", "10");
            return job;
        }

        static void Upload(Db db, DataSet job)
        {
            var writer = db.Writer();
            // ReSet gives the job to the writer before Execute runs.
            writer.ReSet(job, null);
            Assert.True(writer.Execute(null));
        }

        [Fact]
        public void Execute_writes_the_job_and_a_rerun_replaces_its_detail_rows()
        {
            var db = new Db("upload");
            DataSet job = Job("000123");
            Upload(db, job);
            // Counts must stay as after one upload, so the rerun may not append.
            Upload(db, job);

            DataSet saved = db.Read();
            Assert.Single(saved.Tables["ABKOPF"].Rows);
            Assert.Equal(2, saved.Tables["ABPOS"].Rows.Count);
            Assert.Equal(2, saved.Tables["WDECK"].Rows.Count);
            Assert.Equal(4, saved.Tables["ABFOLGE"].Rows.Count);
            Assert.Single(saved.Tables["ICC_ABPOSFS"].Rows);

            // A step that is gone from the job is gone from the position after the next upload.
            job.Tables["ABFOLGE"].Select("ABFAFOLGE = '020'")[0].Delete();
            // AcceptChanges removes the deleted row from the table outright, so the writer sees a
            // job with three steps and no pending deletion.
            job.AcceptChanges();
            Upload(db, job);
            saved = db.Read();
            Assert.Equal(3, saved.Tables["ABFOLGE"].Rows.Count);
            // Position 1 loses 020 while position 2 keeps 010 and 020. That leaves 4 - 1 = 3 rows,
            // with one 020 left.
            Assert.Equal(1, Db.Count(saved, "ABFOLGE", "ABFAFOLGE", "020"));
        }

        [Fact]
        public void Delete_removes_one_order_everywhere_and_leaves_the_others()
        {
            var db = new Db("delete");
            Upload(db, Job("000123"));
            Upload(db, Job("000124"));

            db.Writer().Delete("00", "AB", "000123");
            DataSet saved = db.Read();
            // Each entry pairs a table with its own order-number column, because the column names
            // differ from table to table.
            foreach (var key in new[] { "ABKOPF ABKAUFLFD", "ABPOS ABPAUFLFD", "WDECK WDAUFLFD", "ABFOLGE ABFAUFLFD", "ICC_ABPOSFS LFD" })
            {
                string[] t = key.Split(' ');
                Assert.Equal(0, Db.Count(saved, t[0], t[1], "000123"));
                Assert.NotEqual(0, Db.Count(saved, t[0], t[1], "000124"));
            }

            // Comparing the whole file shows that deleting an order that matches no row leaves the
            // stored text unchanged.
            string before = System.IO.File.ReadAllText(db.FileName);
            db.Writer().Delete("00", "AB", "999999");
            Assert.Equal(before, System.IO.File.ReadAllText(db.FileName));
        }
    }
}
