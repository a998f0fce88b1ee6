-- The central database, school_directory: the schools, their teachers' cards, homework and syllabus files.
-- T-SQL that SQL Server and the SQLite stand-in (stubs/Microsoft.Data.SqlClient) both take:
--   sqlcmd -d school_directory -i db/central.sql

-- One row per school; server_ip and password reach the school's local server (database myschool).
CREATE TABLE pincode (
    Pincode NVARCHAR(20) NOT NULL,
    SCHOOL_NAME NVARCHAR(200),
    server_ip NVARCHAR(100),
    password NVARCHAR(100)
);

-- A teacher of a school (number is the teacher's number on the ID card): picture and classN/subjectN pairs.
CREATE TABLE pincode_teacher_accounts (
    Pincode NVARCHAR(20) NOT NULL,
    number NVARCHAR(20) NOT NULL,
    picture_path NVARCHAR(300),
    class1 NVARCHAR(50),
    class2 NVARCHAR(50),
    class3 NVARCHAR(50),
    class4 NVARCHAR(50),
    class5 NVARCHAR(50),
    class6 NVARCHAR(50),
    class7 NVARCHAR(50),
    class8 NVARCHAR(50),
    class9 NVARCHAR(50),
    class10 NVARCHAR(50),
    class11 NVARCHAR(50),
    class12 NVARCHAR(50),
    class13 NVARCHAR(50),
    class14 NVARCHAR(50),
    class15 NVARCHAR(50),
    class16 NVARCHAR(50),
    class17 NVARCHAR(50),
    class18 NVARCHAR(50),
    class19 NVARCHAR(50),
    class20 NVARCHAR(50),
    subject1 NVARCHAR(50),
    subject2 NVARCHAR(50),
    subject3 NVARCHAR(50),
    subject4 NVARCHAR(50),
    subject5 NVARCHAR(50),
    subject6 NVARCHAR(50),
    subject7 NVARCHAR(50),
    subject8 NVARCHAR(50),
    subject9 NVARCHAR(50),
    subject10 NVARCHAR(50),
    subject11 NVARCHAR(50),
    subject12 NVARCHAR(50),
    subject13 NVARCHAR(50),
    subject14 NVARCHAR(50),
    subject15 NVARCHAR(50),
    subject16 NVARCHAR(50),
    subject17 NVARCHAR(50),
    subject18 NVARCHAR(50),
    subject19 NVARCHAR(50),
    subject20 NVARCHAR(50)
);

-- Homework given for a class and subject on a day ([date] as yyyy-MM-dd); serial is generated.
CREATE TABLE pincode_homework (
    serial INT IDENTITY(1,1) PRIMARY KEY,
    pincode NVARCHAR(20) NOT NULL,
    teacher NVARCHAR(100),
    curr_class NVARCHAR(50),
    subject NVARCHAR(50),
    homework NVARCHAR(MAX),
    [date] DATE
);

-- The syllabus file of a class.
CREATE TABLE pincode_curriculum (
    Pincode NVARCHAR(20) NOT NULL,
    curr_class NVARCHAR(50),
    filename NVARCHAR(260)
);
