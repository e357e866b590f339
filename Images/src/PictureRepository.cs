/*
 * Stores and queries Picture records through NHibernate, opening a new session on every call, so
 * no session or cached entity is shared between methods or calls. Single-item writes and DeleteAll
 * use a regular session inside a transaction. Batch inserts and deletes use a stateless session,
 * which skips the first-level cache. Each lookup builds a Criteria or QueryOver query, and the
 * similarity lookups exclude rows whose FilePath equals the given picture's, so it never matches
 * itself. A failed commit is rolled back; Add, Update and DeleteAll rethrow, while both Delete
 * overloads return false.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

namespace Images
{
    public class PictureRepository
    {
        public void Add(Picture picture)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                // Save runs before the try block, so an exception here skips Rollback and leaves
                // only the using blocks to dispose the transaction and session.
                session.Save(picture);
                
                try
                {
                    transaction.Commit();
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public void Add(IEnumerable<Picture> pictures)
        {
            using (IStatelessSession session = NHibernateHelper.OpenStatelessSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                // An empty sequence still opens a session and commits an empty transaction.
                foreach (var picture in pictures)
                {
                    session.Insert(picture);
                }

                try
                {
                    transaction.Commit();
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }


        public int Count()
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                var criteria = session.CreateCriteria<Picture>();
                criteria.SetProjection(Projections.RowCount());
                // RowCount yields an int boxed as object, so the cast unboxes it; an empty table
                // gives 0.
                return (int) criteria.UniqueResult();
            }
        }

        public Picture GetPictureByFilePath(string filePath)
        {
            // SingleOrDefault returns null when no row has this path and throws when more than one
            // row does.
            using (ISession session = NHibernateHelper.OpenSession())
                return session.QueryOver<Picture>().Where(x => x.FilePath == filePath).SingleOrDefault();
        }

        /// <summary>
        /// Despite the wording, this is an exact equality on FileSize, not a range.
        /// </summary>
        public IList<Picture> GetPicturesWithSimilarFileSize(Picture picture)
        {
            using (ISession session = NHibernateHelper.OpenSession())
                return
                    session.CreateCriteria<Picture>()
                        .Add(Restrictions.Eq("FileSize", picture.FileSize))
                        .Add(Restrictions.Not(Restrictions.Eq("FilePath", picture.FilePath)))
                        .List<Picture>();
        }

        public IList<Picture> GetPicturesInTheSameFolder(Picture picture)
        {
            using (ISession session = NHibernateHelper.OpenSession())
                return
                    session.CreateCriteria<Picture>()
                        .Add(Restrictions.Eq("FileDirectory", picture.FileDirectory))
                        .Add(Restrictions.Not(Restrictions.Eq("FilePath", picture.FilePath)))
                        .List<Picture>();
        }

        /// <summary>
        /// MatchMode.Anywhere wraps the name in wildcards on both sides, so a name of img matches
        /// img_copy.jpg. Any % or _ already in the name also acts as a wildcard.
        /// </summary>
        public IList<Picture> GetPicturesWithSimilarFileName(Picture picture)
        {
            using (ISession session = NHibernateHelper.OpenSession())
                return
                    session.CreateCriteria<Picture>()
                        .Add(Restrictions.Like("FileName", picture.FileName, MatchMode.Anywhere))
                        .Add(Restrictions.Not(Restrictions.Eq("FilePath", picture.FilePath)))
                        .List<Picture>();
        }

        /// <summary>
        /// Returns pictures shot within the given seconds either side of the given picture,
        /// inclusive at both ends; for example, 60 with a shot time of 12:00:00 matches 11:59:00
        /// through 12:01:00.
        /// </summary>
        public IList<Picture> GetPicturesOfCloseCreateDateTime(Picture picture, int seconds)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                // A negative value makes the lower bound later than the upper one, so no rows
                // match; for example, -10 gives t+10s to t-10s.
                var timeDiff = System.TimeSpan.FromSeconds(seconds);
                return session.CreateCriteria<Picture>()
                        .Add(Restrictions.Ge("PictureShotDateTime", picture.PictureShotDateTime.Subtract(timeDiff)))
                        .Add(Restrictions.Le("PictureShotDateTime", picture.PictureShotDateTime.Add(timeDiff)))
                        .Add(Restrictions.Not(Restrictions.Eq("FilePath", picture.FilePath)))
                        .List<Picture>();
            }
        }

        public void Update(Picture picture)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                // Like Save in Add, Update runs outside the try, so its own exceptions propagate
                // without a rollback.
                session.Update(picture);

                try
                {
                    transaction.Commit();
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public bool Delete(string filePath)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                // The HQL delete loads every picture whose FilePath equals the bound string
                // parameter and deletes each one. If none match, the commit still succeeds and the
                // method returns true. Exceptions raised here, before the try, propagate instead
                // of returning false.
                session.Delete("from Picture o where o.FilePath = ?", filePath, NHibernate.NHibernateUtil.String);
                try
                {
                    transaction.Commit();
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    return false;
                }
                return true;
            }
        }

        public bool Delete(IEnumerable<Picture> pictures)
        {
            using (IStatelessSession session = NHibernateHelper.OpenStatelessSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                foreach (var picture in pictures)
                {
                    // A stateless delete runs at once against the row identified by each picture's
                    // identifier, without cascading to associations.
                    session.Delete(picture);
                }
                try
                {
                    transaction.Commit();
                    // True is returned only after Commit succeeds; a commit exception is swallowed
                    // after rollback, so callers see only false.
                    return true;
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    return false;
                }
            }
        }

        public void DeleteAll()
        {
            using (ISession session = NHibernateHelper.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                try
                {
                    // Loads and deletes every Picture through the session; a failure is rolled
                    // back and rethrown.
                    session.Delete("from Picture");
                    // Committing inside the try means a failure either in loading and deleting or
                    // in the commit itself is rolled back and rethrown.
                    transaction.Commit();
                }
                catch (System.Exception)
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public IList<Picture> AllPictures()
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                // Loads the whole table in one unordered query, so the cost grows with the number
                // of stored pictures.
                return session.CreateCriteria<Picture>().List<Picture>();
            }
        }
    }
}
