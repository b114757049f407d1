-- Stand-in for SQL Server: MariaDB in MSSQL mode reads the page's [dbo].[table] SQL from a database named dbo.
CREATE DATABASE dbo;
USE dbo;
CREATE FUNCTION GETDATE() RETURNS DATETIME RETURN NOW();
CREATE USER 'esign'@'127.0.0.1' IDENTIFIED BY 'esign';
GRANT ALL ON dbo.* TO 'esign'@'127.0.0.1';
