-- Sample land register for the core stand-in (stubs/GeoInfoVIntegraCore.c): the SQL file that the
-- connect string names, loaded into an in-memory SQLite database on every connect.
CREATE TABLE subjects (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE parcels (id TEXT PRIMARY KEY, jew TEXT NOT NULL, precinct TEXT NOT NULL, number TEXT NOT NULL,
                      area REAL NOT NULL, remarks TEXT);
CREATE TABLE owners (id INTEGER PRIMARY KEY, parcel TEXT NOT NULL REFERENCES parcels(id), surname TEXT NOT NULL,
                     first_name TEXT, identifier TEXT, subject INTEGER REFERENCES subjects(id));
CREATE TABLE clauses (id INTEGER PRIMARY KEY, status INTEGER NOT NULL, text TEXT NOT NULL);
CREATE TABLE land_classes (parcel TEXT NOT NULL REFERENCES parcels(id), use TEXT NOT NULL, soil_class TEXT,
                           area REAL NOT NULL);
CREATE TABLE points (parcel TEXT NOT NULL REFERENCES parcels(id), no INTEGER NOT NULL, x REAL NOT NULL, y REAL NOT NULL);
CREATE TABLE transactions (id INTEGER PRIMARY KEY, parcel TEXT NOT NULL REFERENCES parcels(id), date TEXT NOT NULL,
                           price REAL NOT NULL, kind TEXT NOT NULL, subject INTEGER REFERENCES subjects(id));

INSERT INTO subjects VALUES (1, 'Osoby fizyczne'), (2, 'Skarb Państwa'), (3, 'Gminy');

INSERT INTO parcels VALUES
  ('146501_1.0001.123/4', '146501_1', '0001', '123/4', 0.4520,
   'Działka położona przy drodze gminnej, w części zabudowana budynkiem mieszkalnym i gospodarczym, z dojazdem od strony północnej przez działkę 124 wraz ze służebnością przejazdu.'),
  ('146501_1.0001.124', '146501_1', '0001', '124', 1.2000, NULL),
  ('146501_1.0002.55/1', '146501_1', '0002', '55/1', 0.0830, 'Droga wewnętrzna'),
  ('146502_2.0003.7', '146502_2', '0003', '7', 2.5000, NULL);

INSERT INTO owners (parcel, surname, first_name, identifier, subject) VALUES
  ('146501_1.0001.123/4', 'Kowalski', 'Jan', '80010112345', 1),
  ('146501_1.0001.123/4', 'Kowalska', 'Anna', '82050254321', 1),
  ('146501_1.0001.123/4', 'Skarb Państwa', '', '000000001', 2),
  ('146501_1.0001.124', 'Nowak', 'Piotr', '75121298765', 1),
  ('146502_2.0003.7', 'Gmina Zielonka', '', '013269812', 3);

INSERT INTO clauses (status, text) VALUES
  (1, 'Wypis sporządzono na podstawie ewidencji gruntów i budynków.'),
  (2, 'Dokument nie stanowi podstawy do wpisu w księdze wieczystej.');

INSERT INTO land_classes VALUES
  ('146501_1.0001.123/4', 'B', NULL, 0.1520),
  ('146501_1.0001.123/4', 'R', 'IIIa', 0.3000),
  ('146501_1.0001.124', 'R', 'IIIa', 0.7000),
  ('146501_1.0001.124', 'Ł', 'IV', 0.5000),
  ('146501_1.0002.55/1', 'dr', NULL, 0.0830),
  ('146502_2.0003.7', 'Ls', 'V', 2.5000);

INSERT INTO points VALUES
  ('146501_1.0001.123/4', 1, 5500100.10, 7400200.20), ('146501_1.0001.123/4', 2, 5500160.40, 7400205.00),
  ('146501_1.0001.123/4', 3, 5500158.00, 7400280.50), ('146501_1.0001.123/4', 4, 5500098.30, 7400276.10),
  ('146501_1.0001.124', 1, 5500160.40, 7400205.00), ('146501_1.0001.124', 2, 5500300.00, 7400210.00),
  ('146501_1.0001.124', 3, 5500295.00, 7400290.00),
  ('146501_1.0002.55/1', 1, 5500090.00, 7400150.00), ('146501_1.0002.55/1', 2, 5500200.00, 7400152.00),
  ('146501_1.0002.55/1', 3, 5500200.00, 7400158.00),
  ('146502_2.0003.7', 1, 5510000.00, 7410000.00), ('146502_2.0003.7', 2, 5510150.00, 7410000.00),
  ('146502_2.0003.7', 3, 5510150.00, 7410170.00), ('146502_2.0003.7', 4, 5510000.00, 7410170.00);

INSERT INTO transactions (parcel, date, price, kind, subject) VALUES
  ('146501_1.0001.123/4', '2019-05-14', 185000.00, 'sprzedaż', 1),
  ('146501_1.0001.124', '2021-03-02', 96000.00, 'sprzedaż', 1),
  ('146501_1.0001.124', '2023-09-18', 120000.00, 'zamiana', 2),
  ('146502_2.0003.7', '2020-11-30', 250000.00, 'sprzedaż', 3);
