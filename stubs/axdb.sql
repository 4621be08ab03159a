-- Sample database for the PostgreSQL stand-in of the database server: a few small tables with rows.
CREATE TABLE CUSTTABLE (ACCOUNTNUM varchar(20) PRIMARY KEY, NAME varchar(60));
INSERT INTO CUSTTABLE VALUES ('C-001', 'Harbour Freight Lines'), ('C-002', 'Nordvik Timber'), ('C-003', 'Alder & Sons');

CREATE TABLE INVENTTABLE (ITEMID varchar(20) PRIMARY KEY, ITEMNAME varchar(60), PRICE numeric(12, 2));
INSERT INTO INVENTTABLE VALUES ('I-100', 'Steel bracket', 4.50), ('I-200', 'Oak plank', 12.00);

CREATE TABLE RSP (REPORTNAME varchar(40), USERID varchar(20), VALUE text);
INSERT INTO RSP VALUES ('EcpPresentation', 'dp', 'layout of dp'), ('EcpPresentation', 'admin', 'layout of admin'),
    ('SalesInvoice', 'dp', 'invoice settings');
