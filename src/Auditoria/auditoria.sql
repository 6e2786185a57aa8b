-- Historial de cambios del paquete de auditoría. AuditoriaMigraciones sustituye los marcadores.

create table {{esquema}}.microorm_historial_cambio (
    id bigint generated always as identity primary key,
    fecha timestamptz not null default now(),
    txid bigint not null default txid_current(),
    inquilino text,
    tabla text not null,
    registro_id text not null,
    operacion text not null,
    cambios jsonb not null default '{}',
    actor text,
    motivo text,
    correlacion text,
    rol_bd text not null default current_user
);

-- Trigger de fila de una tabla auditada; su argumento opcional es la columna clave (id si falta):
-- create trigger auditoria after insert or update or delete on tabla
--     for each row execute function {{esquema}}.microorm_auditar();
create function {{esquema}}.microorm_auditar() returns trigger
language plpgsql as $$
declare
    nueva jsonb := case when tg_op <> 'DELETE' then to_jsonb(new) end;
    vieja jsonb := case when tg_op <> 'INSERT' then to_jsonb(old) end;
    fila jsonb := coalesce(nueva, vieja);
    actor text := nullif(current_setting('{{clave_actor}}', true), '');
    cambios jsonb := fila;
begin
    if {{exigir_actor}} and actor is null then
        raise exception 'La auditoría exige un actor: fija {{clave_actor}} antes de escribir en %.', tg_table_name;
    end if;

    -- An UPDATE keeps only the new values of the columns it changed.
    if tg_op = 'UPDATE' then
        select coalesce(jsonb_object_agg(n.key, n.value), '{}') into cambios
        from jsonb_each(nueva) n
        where n.value is distinct from vieja -> n.key;
    end if;

    insert into {{esquema}}.microorm_historial_cambio
        (fecha, txid, inquilino, tabla, registro_id, operacion, cambios, actor, motivo, correlacion, rol_bd)
    values
        (now(), txid_current(), fila ->> '{{columna_inquilino}}', tg_table_name,
         fila ->> coalesce(tg_argv[0], 'id'), tg_op, cambios, actor,
         nullif(current_setting('{{clave_motivo}}', true), ''),
         nullif(current_setting('{{clave_correlacion}}', true), ''),
         current_user);

    return null;
end
$$;

-- Importa un array de cambios tal como vienen y devuelve cuántos escribió.
create function {{esquema}}.microorm_historial_importar(filas jsonb) returns bigint
language sql as $$
    with escritas as (
        insert into {{esquema}}.microorm_historial_cambio
            (fecha, txid, inquilino, tabla, registro_id, operacion, cambios, actor, motivo, correlacion, rol_bd)
        select fecha, txid, inquilino, tabla, registro_id, operacion, cambios, actor, motivo, correlacion, rol_bd
        from jsonb_populate_recordset(null::{{esquema}}.microorm_historial_cambio, filas)
        returning 1
    )
    select count(*) from escritas
$$;

grant usage on schema {{esquema}} to {{rol_aplicacion}};
grant select, insert on {{esquema}}.microorm_historial_cambio to {{rol_aplicacion}};
grant execute on function {{esquema}}.microorm_auditar(), {{esquema}}.microorm_historial_importar(jsonb) to {{rol_aplicacion}};

-- Each tenant sees and writes only its own history.
alter table {{esquema}}.microorm_historial_cambio enable row level security;
alter table {{esquema}}.microorm_historial_cambio force row level security;
create policy microorm_historial_inquilino on {{esquema}}.microorm_historial_cambio
    using (inquilino = nullif(current_setting('{{clave_inquilino}}', true), ''));
