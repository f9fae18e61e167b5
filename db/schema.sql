-- Enums (accounts.type, accounts.protocol) are stored by name; a user-less account has
-- user_id 00000000-0000-0000-0000-000000000000.
create table users (id uuid primary key, is_active boolean not null default true);
create table sessions (id uuid primary key default gen_random_uuid(), user_id uuid not null);
create table accounts (id uuid primary key, user_id uuid not null, type text, email_address text, protocol text,
    download_email boolean, download_email_from_client boolean, is_removed boolean);
create table account_sync_folders (account_id uuid references accounts on delete cascade, path text);
create table email_capture_folders (id uuid primary key, email_address text, folder_name text, unique (email_address, folder_name));
create table email_captures (id uuid primary key, email_capture_folder_id uuid references email_capture_folders, uid text,
    is_removed boolean, last_sync_time timestamp);
create table local_app_settings (download_email_from_server boolean, max_inbox_email_capture_worker int,
    max_other_email_capture_worker int);
insert into local_app_settings values (true, 2, 2);

-- Accounts and sessions are written by other programs; these notices tell the service.
create function notify_change() returns trigger language plpgsql as $$
begin
    perform pg_notify(tg_argv[0], '');
    return null;
end $$;
create trigger accounts_changed after insert or update or delete on accounts
    for each statement execute function notify_change('accounts');
create trigger account_sync_folders_changed after insert or update or delete on account_sync_folders
    for each statement execute function notify_change('accounts');
create trigger sessions_changed after insert or update or delete on sessions
    for each statement execute function notify_change('sessions');
