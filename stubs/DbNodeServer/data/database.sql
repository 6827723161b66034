CREATE TABLE tracks (TrackId INTEGER PRIMARY KEY, Name TEXT NOT NULL, Composer TEXT, Milliseconds INTEGER NOT NULL);
INSERT INTO tracks (Name, Composer, Milliseconds) VALUES ('Morning Tide', 'A. Reyes', 215000);
INSERT INTO tracks (Name, Composer, Milliseconds) VALUES ('Short Interlude', NULL, 42000);
INSERT INTO tracks (Name, Composer, Milliseconds) VALUES ('Night Train', 'K. Ito', 318500);
INSERT INTO tracks (Name, Composer, Milliseconds) VALUES ('Paper Lanterns', 'M. Novak', 187250);
