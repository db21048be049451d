create table MetaModel (Name nvarchar(4000) not null, Value nvarchar(4000));
insert into MetaModel (Name, Value) values ('DefaultLanguage', 'ru');
insert into MetaModel (Name, Value) values ('SystemLanguages', 'ru,en');
insert into MetaModel (Name, Value) values ('OneLangMode', 'false');
