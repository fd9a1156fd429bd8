-- Stand-in for SQL Server: the SQL Server built-ins that the site calls and PostgreSQL lacks.
create function charindex(find text, source text) returns integer
language sql immutable as $$ select strpos(source, find) $$;
