/*
 * Stores questions in a SQLite file in the user's local application data folder and reads them
 * back as Question objects. The constructor builds the connection string and then creates the
 * questions table, or adds the answer_analysis column to an existing file, so the other methods
 * can rely on that schema. Each public method opens and disposes its own connection. Options are
 * stored as one text joined with "|||", and ReadQuestionFromReader splits them the same way. Empty
 * options and empty analysis are written as NULL and read back as an empty list and an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace ScreenCaptureAnswer
{
    public class DbHelper
    {
        private readonly string _dbPath;
        private readonly string _connectionString;

        public DbHelper()
        {
            // The path is fixed per user, so every DbHelper instance works on the same file.
            _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "wcocr_question_bank.db");
            _connectionString = $"Data Source={_dbPath};Version=3;";
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            // Always create the database file and table if they don't exist
            if (!File.Exists(_dbPath))
            {
                SQLiteConnection.CreateFile(_dbPath);
                using var connection = new SQLiteConnection(_connectionString);
                connection.Open();
                using var command = new SQLiteCommand(
                    @"CREATE TABLE IF NOT EXISTS questions (
                                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                                            type TEXT NOT NULL,
                                            question TEXT NOT NULL,
                                            options TEXT,
                                            answer TEXT NOT NULL,
                                            answer_analysis TEXT DEFAULT ''
                                        )", connection);
                command.ExecuteNonQuery();
            }
            else
            {
                // Check if answer_analysis column exists and add it if not
                using var connection = new SQLiteConnection(_connectionString);
                connection.Open();
                using var command = new SQLiteCommand("PRAGMA table_info(questions)", connection);
                using var reader = command.ExecuteReader();
                bool hasAnswerAnalysis = false;
                while (reader.Read())
                {
                    if (reader.GetString(1) == "answer_analysis")
                    {
                        hasAnswerAnalysis = true;
                        break;
                    }
                }

                if (!hasAnswerAnalysis)
                {
                    // Existing rows take the column default, the empty string.
                    using var alterCommand = new SQLiteCommand("ALTER TABLE questions ADD COLUMN answer_analysis TEXT DEFAULT ''", connection);
                    alterCommand.ExecuteNonQuery();
                }
            }
        }

        public int GetQuestionCount()
        {
            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            using var command = new SQLiteCommand("SELECT COUNT(*) FROM questions", connection);
            // COUNT(*) comes back as a 64-bit integer and is converted to int here.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Returns the number of rows inserted across all statements. Null or empty input returns 0
        /// without opening the database.
        /// </summary>
        public int BatchInsertQuestions(List<Question> questions)
        {
            if (questions == null || !questions.Any())
            {
                return 0;
            }

            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            
            int result = 0;
            // Rows go into one INSERT per hundred questions with indexed parameters, five per
            // question, so that no statement passes SQLite's host-parameter limit: three
            // questions use @type0 through @answerAnalysis2, which makes fifteen parameters.
            for (int start = 0; start < questions.Count; start += 100)
            {
                // With 250 questions the loop runs three statements, for indexes 0-99, 100-199 and
                // 200-249, with at most 500 parameters each. Parameter names use the absolute
                // index, so the second statement uses @type100 through @answerAnalysis199.
                int end = Math.Min(start + 100, questions.Count);
                var queryBuilder = new StringBuilder();
                queryBuilder.Append("INSERT INTO questions (type, question, options, answer, answer_analysis) VALUES ");
                
                for (int i = start; i < end; i++)
                {
                    if (i > start) queryBuilder.Append(",");
                    queryBuilder.Append($"(@type{i}, @question{i}, @options{i}, @answer{i}, @answerAnalysis{i})");
                }
                
                command.CommandText = queryBuilder.ToString();
                // The one command object is reused for every chunk, so the previous chunk's
                // parameters are removed before the new ones are added.
                command.Parameters.Clear();
                
                for (int i = start; i < end; i++)
                {
                    var question = questions[i];
                    // Type is stored by its enum name, which ReadQuestionFromReader parses back.
                    command.Parameters.AddWithValue($"@type{i}", question.Type.ToString());
                    command.Parameters.AddWithValue($"@question{i}", question.QuestionText);
                    command.Parameters.AddWithValue($"@options{i}", question.Options != null && question.Options.Any() ? string.Join("|||", question.Options) : DBNull.Value);
                    command.Parameters.AddWithValue($"@answer{i}", question.Answer);
                    command.Parameters.AddWithValue($"@answerAnalysis{i}", !string.IsNullOrEmpty(question.AnswerAnalysis) ? question.AnswerAnalysis : DBNull.Value);
                }
                
                // For a multi-row INSERT, ExecuteNonQuery counts every row the statement added, so
                // result equals questions.Count when all chunks succeed.
                result += command.ExecuteNonQuery();
            }
            
            // Committed only after every insert succeeds; if an ExecuteNonQuery throws, the
            // transaction is disposed uncommitted and rolled back.
            transaction.Commit();
            
            return result;
        }

        /// <summary>
        /// A null or empty keyword returns an empty list without querying. Otherwise the keyword is
        /// wrapped as %keyword% and matched against question, the joined options text and answer,
        /// but not answer_analysis. A % or _ inside the keyword acts as a LIKE wildcard, and
        /// SQLite's LIKE ignores case only for ASCII letters.
        /// </summary>
        public List<Question> SearchQuestions(string keyword)
        {
            if (string.IsNullOrEmpty(keyword))
            {
                return new List<Question>();
            }

            var questions = new List<Question>();
            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            
            using var command = new SQLiteCommand(
                @"SELECT id, type, question, options, answer, answer_analysis 
                          FROM questions 
                          WHERE question LIKE @keyword 
                          OR options LIKE @keyword 
                          OR answer LIKE @keyword", connection);
            command.Parameters.AddWithValue("@keyword", "%" + keyword + "%");
            
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                questions.Add(ReadQuestionFromReader(reader));
            }
            
            // Writes the keyword and match count to standard output on every search.
            Console.WriteLine($"DbHelper.SearchQuestions: Keyword='{keyword}', Found {questions.Count} questions");
            
            return questions;
        }

        /// <summary>
        /// Loads the whole table into memory; with no ORDER BY, rows come in whatever order SQLite
        /// returns them.
        /// </summary>
        public List<Question> GetAllQuestions()
        {
            var questions = new List<Question>();
            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            
            using var command = new SQLiteCommand("SELECT id, type, question, options, answer, answer_analysis FROM questions", connection);
            using var reader = command.ExecuteReader();
            
            while (reader.Read())
            {
                questions.Add(ReadQuestionFromReader(reader));
            }
            
            return questions;
        }

        /// <summary>
        /// Expects the column order id, type, question, options, answer, answer_analysis used by
        /// both SELECTs. Enum.Parse throws ArgumentException if the stored type text names no
        /// QuestionType member, which ends the whole read.
        /// </summary>
        private Question ReadQuestionFromReader(SQLiteDataReader reader)
        {
            return new Question
            {
                Id = reader.GetInt64(0),
                Type = (QuestionType)Enum.Parse(typeof(QuestionType), reader.GetString(1)),
                TypeStr = reader.GetString(1),
                QuestionText = reader.GetString(2),
                Options = reader.IsDBNull(3) ? new List<string>() : reader.GetString(3).Split(new string[] {"|||"}, StringSplitOptions.None).ToList(),
                Answer = reader.GetString(4),
                AnswerAnalysis = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
            };
        }

        /// <summary>
        /// Returns the number of rows removed. Because of AUTOINCREMENT, later inserts do not reuse
        /// the deleted ids.
        /// </summary>
        public int DeleteAllQuestions()
        {
            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            
            using var command = new SQLiteCommand("DELETE FROM questions", connection);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the INSERT and SELECT last_insert_rowid() as one command on the same connection.
        /// ExecuteScalar returns the first column of the first result row, which is the new row's
        /// id.
        /// </summary>
        public long InsertQuestion(Question question)
        {
            using var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            
            using var command = new SQLiteCommand(
                @"INSERT INTO questions (type, question, options, answer, answer_analysis) 
                          VALUES (@type, @question, @options, @answer, @answerAnalysis);
                          SELECT last_insert_rowid();", connection);
            
            command.Parameters.AddWithValue("@type", question.Type.ToString());
            command.Parameters.AddWithValue("@question", question.QuestionText);
            command.Parameters.AddWithValue("@options", question.Options != null && question.Options.Any() ? string.Join("|||", question.Options) : DBNull.Value);
            command.Parameters.AddWithValue("@answer", question.Answer);
            command.Parameters.AddWithValue("@answerAnalysis", !string.IsNullOrEmpty(question.AnswerAnalysis) ? question.AnswerAnalysis : DBNull.Value);
            
            return Convert.ToInt64(command.ExecuteScalar());
        }
    }
}
