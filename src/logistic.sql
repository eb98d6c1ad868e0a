-- The logistic database: the tables and columns that ServiceLVision reads and writes.
CREATE TABLE SETTINGS (PATH_IN nvarchar(255))
GO
CREATE TABLE ORDERS (ID int IDENTITY(1,1) PRIMARY KEY, INVOICE nvarchar(50), CUSTOMER nvarchar(255), DATE datetime, ID_CUSTOMER nvarchar(50), TYPE int, P1 nvarchar(255), P2 nvarchar(255), P3 nvarchar(255), P4 nvarchar(255), STATE int NULL)
GO
CREATE TABLE COMM (ID nvarchar(50), T1 int, Weight float)
GO
CREATE TABLE ORDERS_COMM (ID_ORDERS int, CODE nvarchar(50), COUNT nvarchar(50))
GO
